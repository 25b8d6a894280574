using System.Globalization;

namespace SydenorLib.Utils
{
    public static class StringExtension
    {
        public static bool IsNullOrEmpty(this string str)
        {
            return string.IsNullOrEmpty(str);
        }

        /// <summary>Each word with a capital first letter and the rest in lower case ("climb" → "Climb").</summary>
        public static string ToTitleCase(this string str)
        {
            return str == null ? null : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(str.ToLowerInvariant());
        }
    }
}
