/*
 * Recolors every renderer under the gizmo so that the chosen axis shows in the highlight color and
 * every other part shows in the color of its own axis. A part's axis is taken from its GameObject
 * tag, and any tag other than the three axis tags counts as All.
 */
using Sydenor.Backend.AR;
using UnityEngine;

namespace Sydenor.TransformationTools
{
    /// <summary>
    /// The move / rotate / scale gizmo; highlights the axis under the pointer. Axis parts are found by the tags of their colliders.
    /// </summary>
    public class ModelManipulator : MonoBehaviour
    {
        private const string ColorProperty = "_Color";

        public static readonly Color HighlightColor = Color.yellow;
        public static readonly Color XColor = Color.red;
        public static readonly Color YColor = Color.green;
        public static readonly Color ZColor = Color.blue;
        public static readonly Color AllColor = Color.white;

        /// <summary>
        /// The last axis passed to HighlightAxis; None until the first call.
        /// </summary>
        public ManipulatorAxis HighlightedAxis { get; private set; } = ManipulatorAxis.None;

        public void HighlightAxis(ManipulatorAxis axis)
        {
            HighlightedAxis = axis;

            // Passing true includes inactive children, so parts hidden now still have the right
            // color when they are shown.
            foreach (var renderer in gameObject.GetComponentsInChildren<Renderer>(true))
            {
                var partAxis = AxisOf(renderer.gameObject.tag);
                // Example: HighlightAxis(Y) paints the YAxis parts yellow, XAxis red, ZAxis blue
                // and untagged parts white; All turns the untagged parts yellow; None matches no
                // part, so every part shows its base color.
                var color = partAxis == axis ? HighlightColor : ColorOf(partAxis);
                foreach (var material in renderer.sharedMaterials)
                {
                    // sharedMaterials changes the material assets themselves, so every object that
                    // uses the same material takes the color too; the null check skips empty
                    // slots.
                    material?.SetColor(ColorProperty, color);
                }
            }
        }

        private static ManipulatorAxis AxisOf(string tag)
        {
            switch (tag)
            {
                case "XAxis":
                    return ManipulatorAxis.X;
                case "YAxis":
                    return ManipulatorAxis.Y;
                case "ZAxis":
                    return ManipulatorAxis.Z;
                default:
                    return ManipulatorAxis.All;
            }
        }

        private static Color ColorOf(ManipulatorAxis axis)
        {
            switch (axis)
            {
                case ManipulatorAxis.X:
                    return XColor;
                case ManipulatorAxis.Y:
                    return YColor;
                case ManipulatorAxis.Z:
                    return ZColor;
                default:
                    return AllColor;
            }
        }
    }
}
