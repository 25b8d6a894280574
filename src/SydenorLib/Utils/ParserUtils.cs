/*
 * Parses text as a double the same way under every locale: "1.5" gives 1.5, and a comma decimal
 * separator is not accepted.
 */
using System.Globalization;

namespace SydenorLib.Utils
{
    public static class ParserUtils
    {
        public static bool TryParseDouble(string s, out double result)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }
    }
}
