using System;
using System.Globalization;

namespace SydenorLib.Utils.Parsers
{
    public static class Number
    {
        /// <summary>Any boxed number (as the GPMF parser yields them) as a double.</summary>
        public static double ToDouble(object value)
        {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
    }
}
