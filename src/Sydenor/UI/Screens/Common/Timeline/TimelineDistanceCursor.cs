/*
 * Positions a marker on a distance ruler and fills its optional distance, height and point labels.
 * The caller supplies converter functions that turn the ruler distance into the values shown.
 * Every part of the marker ignores pointer picking, so clicks and drags pass through to the
 * timeline beneath.
 */
using System;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Common.Timeline
{
    public class TimelineDistanceCursor
    {
        private TimelineDistanceRuler ruler;
        private VisualElement body;
        private VisualElement head;
        private VisualElement tail;
        private Label labelDistance;
        private Label labelHeight;
        private readonly Label labelPoint;

        public bool Hidden
        {
            // Only the inline style is read, so visibility set by a stylesheet is not reflected
            // here.
            get => body.style.visibility == UnityEngine.UIElements.Visibility.Hidden;
            set
            {
                body.style.visibility = value ? UnityEngine.UIElements.Visibility.Hidden : UnityEngine.UIElements.Visibility.Visible;
            }
        }

        public VisualElement Body => body;

        /// <summary>
        /// These converters are optional. When null, the raw distance is shown and the height and
        /// point labels are left empty.
        /// </summary>
        public Func<float, float> DistanceFromStart { get; set; }
        public Func<float, float> HeightFromDistance { get; set; }
        public Func<float, int> PointFromDistance { get; set; }

        public TimelineDistanceCursor(VisualElement root, TimelineDistanceRuler ruler, bool ghost = false)
        {
            this.ruler = ruler;
            body = root;
            head = root.Q("Head");
            tail = root.Q("Tail");
            // The labels are looked up by class and may be absent. SetPosition skips any that are
            // missing.
            labelDistance = root.Q<Label>(className : "cursor--distance");
            labelHeight = root.Q<Label>(className: "cursor--height");
            labelPoint = root.Q<Label>(className: "cursor--point");
            // Ignoring picking keeps the cursor from stealing pointer events from the ruler's
            // manipulators.
            body.pickingMode = PickingMode.Ignore;
            head.pickingMode = PickingMode.Ignore;
            tail.pickingMode = PickingMode.Ignore;
            if (labelDistance != null) labelDistance.pickingMode = PickingMode.Ignore;
            if (labelHeight != null) labelHeight.pickingMode = PickingMode.Ignore;
            if (labelPoint != null) labelPoint.pickingMode = PickingMode.Ignore;

            if (ghost)
            {
                // The ghost class only marks this cursor for a different style. Its behaviour is
                // the same.
                body.AddToClassList("ghost");
            }
        }

        public void SetPosition(float distance)
        {
            body.style.left = ruler.LocalPositionFromDistance(distance);
        
            if (labelDistance != null)
            {
                var d = DistanceFromStart == null ? distance : DistanceFromStart(distance);
                // At 2000 and above the value switches to kilometres with up to three decimals:
                // 12345.6 shows "12.346km" and 2500 shows "2.5km". Below 2000 it uses metres with
                // one decimal, so 1999.96 rounds and shows "2000m".
                labelDistance.text = d >= 2000 ? $"{d / 1000:0.###}km" : $"{d:0.#}m";
            }
            if (labelHeight != null)
            {
                labelHeight.text =
                    HeightFromDistance == null ? string.Empty : $"{HeightFromDistance(distance):0.#}m";
            }
            if (labelPoint != null)
            {
                // The point is an integer, so the "0.#" format shows no decimals.
                labelPoint.text =
                    PointFromDistance == null ? string.Empty : $"{PointFromDistance(distance):0.#}";
            }
        }
    }
}
