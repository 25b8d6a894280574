/*
 * Renders a duration in seconds as m:ss text, with a placeholder for NaN or infinite input.
 */
using System;

namespace SydenorLib.Utils.Formatters
{
    public static class TimeFormatter
    {
        public static string Format(double seconds, TimeFormat format)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                return "--:--";
            }

            // Rounds to whole seconds first: 59.6 gives 1:00, and -0.4 rounds to 0 so no minus
            // sign shows.
            var total = (long)Math.Round(Math.Abs(seconds));
            return $"{(seconds < 0 && total > 0 ? "-" : string.Empty)}{total / 60}:{total % 60:00}";
        }
    }
}
