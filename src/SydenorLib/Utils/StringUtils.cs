using System;

namespace SydenorLib.Utils
{
    public static class StringUtils
    {
        /// <summary>The string without <paramref name="prefix"/> at its start, if it starts with it.</summary>
        public static string RemoveLeft(string str, string prefix)
        {
            return str != null && !string.IsNullOrEmpty(prefix) && str.StartsWith(prefix, StringComparison.Ordinal)
                ? str.Substring(prefix.Length)
                : str;
        }

        /// <summary>The string without <paramref name="suffix"/> at its end, if it ends with it.</summary>
        public static string RemoveRight(string str, string suffix)
        {
            return str != null && !string.IsNullOrEmpty(suffix) && str.EndsWith(suffix, StringComparison.Ordinal)
                ? str.Substring(0, str.Length - suffix.Length)
                : str;
        }

        /// <summary>The value as text in the given format (the current culture when null); null gives "".</summary>
        public static string ToString(object value, IFormatProvider formatProvider)
        {
            return Convert.ToString(value, formatProvider) ?? string.Empty;
        }
    }
}
