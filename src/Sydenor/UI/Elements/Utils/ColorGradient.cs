/*
 * Maps a numeric value to a color from a serializable list of threshold keys. Values outside the
 * key range are clamped to the end colors, and values inside it are blended linearly between the
 * two neighbouring keys.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sydenor.UI.Elements.Utils
{
    [CreateAssetMenu(fileName = "ColorGradient", menuName = "Custom/Color Gradient")]
    public class ColorGradient : ScriptableObject
    {
        [System.Serializable]
        public struct Keys
        {
            public double Threshold;
            public Color Color;
        }

        public UnityEngine.Color Evaluate(double value)
        {
            if (keys == null || keys.Count == 0)
                return Color.magenta; // Default fallback color

            // Sorting on every call keeps the lookup correct however the keys were ordered in the
            // inspector. It also rewrites the stored list in sorted order.
            keys.Sort((a, b) => a.Threshold.CompareTo(b.Threshold));

            if (value <= keys[0].Threshold)
                return keys[0].Color;
            else if (value >= keys[keys.Count - 1].Threshold)
                return keys[keys.Count - 1].Color;
            else
                for (int i = 0; i < keys.Count - 1; i++)
                {
                    var lower = keys[i];
                    var upper = keys[i + 1];

                    if (value >= lower.Threshold && value <= upper.Threshold)
                    {
                        // t is the value's fraction of the way between the two thresholds. Keys at
                        // 0 and 10 with a value of 2.5 give t = 0.25, a quarter of the way from
                        // the lower color.
                        var t = (value - lower.Threshold) / (upper.Threshold - lower.Threshold);
                        return Color.Lerp(lower.Color, upper.Color, (float)t);
                    }
                }

            return Color.magenta; // Fallback if no match found
        }

        /// <summary>
        /// Unity's serializer also loads data saved under the field name stops.
        /// </summary>
        [UnityEngine.Serialization.FormerlySerializedAs("stops")]
        [SerializeField]
        private List<Keys> keys = new List<Keys>();
    }
}
