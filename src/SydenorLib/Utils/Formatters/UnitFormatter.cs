/*
 * Builds a custom numeric format string once from the decimal-place count and style, then formats
 * each value with the invariant culture and pairs it with the unit's symbol. FormatParts returns
 * number and symbol separately; the static Format joins parts with a space, dropping null or empty
 * ones, so callers can style the parts apart before joining.
 */
using System.Globalization;
using System.Linq;
using SydenorLib.Utils.Units;

namespace SydenorLib.Utils.Formatters
{
    /// <summary>
    /// Formats values of one unit with a fixed number of decimal places, as [number, unit symbol].
    /// </summary>
    public class UnitFormatter
    {
        private readonly string numberFormat;

        public UnitFormatter(Unit unit, int decimalPlaces, DecimalPlacesFormat decimalPlacesFormat)
        {
            Unit = unit;
            // A '0' digit always prints, a '#' drops trailing zeros: two places give "0.00" or
            // "0.##", so 1.5 prints as 1.50 or 1.5.
            var digit = decimalPlacesFormat == DecimalPlacesFormat.WholeDecimalPlaces ? '0' : '#';
            // Zero or negative places give "0", which rounds to a whole number with no decimal
            // point.
            numberFormat = decimalPlaces > 0 ? "0." + new string(digit, decimalPlaces) : "0";
        }

        public Unit Unit { get; }

        public string FormatValue(double value)
        {
            // The invariant culture keeps the decimal separator a period whatever the device's
            // locale.
            return value.ToString(numberFormat, CultureInfo.InvariantCulture);
        }

        public string[] FormatParts(double value)
        {
            return new[] { FormatValue(value), FormatUnit(Unit) };
        }

        public string Format(double value)
        {
            // Uses NumberOnly, giving for example "12.5 km".
            return Format(FormatParts(value), UnitFormat.NumberOnly);
        }

        /// <summary>The parts of <see cref="FormatParts"/> as one text: "12.5 km"; null parts give null.</summary>
        public static string Format(string[] parts, UnitFormat format)
        {
            // Skipping empty parts means a unit with an empty symbol leaves no trailing space.
            return parts == null ? null : string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p)));
        }

        public static string FormatUnit(Unit unit)
        {
            // Units not listed fall back to the enum member's name.
            return unit switch
            {
                Unit.Meter => "m",
                Unit.CentiMeter => "cm",
                Unit.Kilometer => "km",
                Unit.Inch => "in",
                Unit.Feets => "ft",
                Unit.Mile => "mi",
                Unit.Joule => "J",
                Unit.Kilojoule => "kJ",
                Unit.MeterPerSecond => "m/s",
                Unit.KilometerPerHour => "km/h",
                Unit.MilePerHour => "mph",
                Unit.Kilogram => "kg",
                Unit.Pound => "lb",
                Unit.Watt => "W",
                Unit.WattKg => "W/kg",
                Unit.Percent => "%",
                Unit.BeatsPerMinute => "bpm",
                Unit.RevolutionsPerMinute => "rpm",
                Unit.StepsPerMinute => "spm",
                Unit.MinutePerKilometer => "min/km",
                Unit.MinutePerMile => "min/mi",
                Unit.Byte => "B",
                Unit.Kilobyte => "KB",
                Unit.Megabyte => "MB",
                Unit.Gigabyte => "GB",
                Unit.Zone => "zone",
                Unit.FTP => "% FTP",
                Unit.TSS => "TSS",
                _ => unit.ToString()
            };
        }
    }
}
