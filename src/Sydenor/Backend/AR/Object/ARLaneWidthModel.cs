/*
 * Lane width key point with Left and Right edge distances, plus a helper script that places three
 * markers under the helper instance. SetLaneWidth places the left marker at -left, the right
 * marker at +right and the center handle at their midpoint on the local x axis. DetermineHandle
 * maps a hit transform back to one of these markers, and GetHandleObject does the reverse. Backup
 * and Restore copy the position data and both widths.
 */
using UnityEngine;

namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// Lane width key point: distances (m) of the left and right lane edges from the trajectory.
    /// </summary>
    public class ARLaneWidthModel : ARPositionedObject
    {
        public enum Handle
        {
            None,
            Left,
            Right,
            Center
        }

        /// <summary>
        /// Helper object of a lane width key point with its draggable markers.
        /// </summary>
        public class ARLaneWidthModelScript : ARModelScript
        {
            public Transform LeftMarker { get; set; }
            public Transform RightMarker { get; set; }
            public Transform CenterHandle { get; set; }
            public float Frame { get; private set; }

            public void SetLaneWidth(float left, float right, float frame)
            {
                Frame = frame;

                if (LeftMarker != null)
                {
                    // Left is given as a positive distance, so its marker goes to negative x.
                    LeftMarker.localPosition = new Vector3(-left, 0, 0);
                }

                if (RightMarker != null)
                {
                    RightMarker.localPosition = new Vector3(right, 0, 0);
                }

                if (CenterHandle != null)
                {
                    // Midpoint of the markers at -left and +right. For example, left 1.5 and right
                    // 2.5 give 0.5.
                    CenterHandle.localPosition = new Vector3((right - left) / 2, 0, 0);
                }
            }
        }

        public float Left { get; set; }
        public float Right { get; set; }

        /// <summary>
        /// Hides the base Instance; it reads as null when the instance is not an
        /// ARLaneWidthModelScript.
        /// </summary>
        public new ARLaneWidthModelScript Instance
        {
            get => base.Instance as ARLaneWidthModelScript;
            set => base.Instance = value;
        }

        public Handle DetermineHandle(Transform part)
        {
            var script = Instance;
            if (script == null)
            {
                return Handle.None;
            }

            // Walks up from the hit transform, so a click on a marker's child still counts. The
            // nearest matching ancestor wins, checked left, then right, then center at each level.
            for (var current = part; current != null; current = current.parent)
            {
                if (current == script.LeftMarker)
                {
                    return Handle.Left;
                }

                if (current == script.RightMarker)
                {
                    return Handle.Right;
                }

                if (current == script.CenterHandle)
                {
                    return Handle.Center;
                }
            }

            return Handle.None;
        }

        public static GameObject GetHandleObject(ARLaneWidthModel model, Handle handle)
        {
            var script = model?.Instance;
            if (script == null)
            {
                return null;
            }

            Transform marker;
            switch (handle)
            {
                case Handle.Left:
                    marker = script.LeftMarker;
                    break;
                case Handle.Right:
                    marker = script.RightMarker;
                    break;
                case Handle.Center:
                    marker = script.CenterHandle;
                    break;
                default:
                    // None, or any other value, gives null.
                    return null;
            }

            // Unity's overloaded != treats a destroyed marker as null.
            return marker != null ? marker.gameObject : null;
        }

        public ARLaneWidthModel Backup()
        {
            var copy = new ARLaneWidthModel();
            // Built through Restore, so Backup and Restore copy exactly the same fields.
            copy.Restore(this);
            return copy;
        }

        public void Restore(ARLaneWidthModel other)
        {
            CopyPositionFrom(other);
            Left = other.Left;
            Right = other.Right;
        }

        public override ARPositionedObject BaseBackup() => Backup();
    }
}
