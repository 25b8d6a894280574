/*
 * Converts between Unity Color values and hex strings through ColorUtility, and finds the palette
 * entry nearest to a given colour.
 */
using System;
using UnityEngine;

namespace Sydenor.Utils
{
    public static class ColorUtils
    {
        public static Color FromHex(string hexString) {
            if (string.IsNullOrEmpty(hexString)) throw new ArgumentNullException("hexString", "hexString must be valid hexadecimal string");
            // A leading '#' is added so a bare value such as "FF0000" can be parsed as an HTML
            // colour string.
            if (!hexString.StartsWith("#")) hexString = "#" + hexString;
            if (ColorUtility.TryParseHtmlString(hexString, out var color)) return color;
            throw new ArgumentException(hexString + " is an invalid hexadecimal string", "hexString");
        }

        public static string ToHexRGB(this Color color) {
            return ColorUtility.ToHtmlStringRGB(color);
        }

        public static string ToHexRGBA(Color color) {
            return ColorUtility.ToHtmlStringRGBA(color);
        }
        
        /// <summary>
        /// Uses squared RGB distance and ignores alpha. An equal entry returns at once, ties keep
        /// the earliest index, and an empty array gives -1.
        /// </summary>
        public static int IndexOfClosest(Color[] colors, Color color)
        {
            var best = float.MaxValue;
            int bestI = -1;
            for (var i = 0; i < colors.Length; ++i) {
                if (colors[i] == color) return i;
                var dr = colors[i].r - color.r;
                var dg = colors[i].g - color.g;
                var db = colors[i].b - color.b;
                var dist = dr * dr + dg * dg + db * db;
                if (dist < best) {
                    best = dist;
                    bestI = i;
                }
            }
            return bestI;
        }
    }
}
