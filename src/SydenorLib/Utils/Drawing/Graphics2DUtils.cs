/*
 * Builds a one-dimensional colour gradient as a pixel array, mapping each pixel to t in [0, 1] and
 * blending the two colours whose positions bracket t.
 */
using UnityEngine;

namespace SydenorLib.Utils.Drawing
{
    public static class Graphics2DUtils
    {
        /// <summary>
        /// A line of <paramref name="length"/> pixels blending through <paramref name="colors"/>, the first colour at
        /// pixel 0. <paramref name="positions"/> gives each colour's place (0..1, ascending); null spreads them evenly.
        /// </summary>
        public static Color[] CreateLinearGradientPixels(int length, Color[] colors, float[] positions)
        {
            if (positions == null)
            {
                positions = new float[colors.Length];
                for (var i = 0; i < colors.Length; i++)
                {
                    // Even spacing: three colours get 0, 0.5 and 1; a single colour gets 0.
                    positions[i] = colors.Length == 1 ? 0f : (float)i / (colors.Length - 1);
                }
            }

            var pixels = new Color[length];
            for (var p = 0; p < length; p++)
            {
                // One pixel takes t = 0 so the division by length - 1 never sees zero.
                var t = length == 1 ? 0f : (float)p / (length - 1);
                var next = 0;
                // Finds the first position at or past t; t exactly on a stop gives f = 1 and that
                // stop's colour. With two colours and length 5, pixel 1 has t = 0.25, next = 1, f
                // = 0.25.
                while (next < positions.Length && positions[next] < t)
                {
                    next++;
                }

                if (next == 0)
                {
                    pixels[p] = colors[0];
                }
                else if (next == positions.Length)
                {
                    pixels[p] = colors[colors.Length - 1];
                }
                else
                {
                    var span = positions[next] - positions[next - 1];
                    // Two colours at the same position give span 0, and f = 1 takes the later one.
                    var f = span <= 0 ? 1f : (t - positions[next - 1]) / span;
                    pixels[p] = Color.Lerp(colors[next - 1], colors[next], f);
                }
            }

            return pixels;
        }
    }
}
