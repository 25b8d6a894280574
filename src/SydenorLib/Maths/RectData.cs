/*
 * Holds a Unity Rect as four settable float properties so it can be serialized, copying to and
 * from Rect field by field.
 */
using UnityEngine;

namespace SydenorLib.Maths
{
    /// <summary>JSON-friendly copy of a UnityEngine.Rect (the relative crop rectangle of a project).</summary>
    public class RectData
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }

        /// <summary>
        /// Leaves all four values at zero, an empty rectangle at the origin.
        /// </summary>
        public RectData()
        {
        }

        public RectData(Rect rect)
        {
            x = rect.x;
            y = rect.y;
            width = rect.width;
            height = rect.height;
        }

        public Rect ToUnityRect()
        {
            return new Rect(x, y, width, height);
        }
    }
}
