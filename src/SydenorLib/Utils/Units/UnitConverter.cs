/*
 * Converts a value between two units of one quantity by going through that quantity's base unit.
 * Each unit's factor says how many base units one of it equals. Convert multiplies by the source
 * factor and divides by the target factor. The public Convert methods only fix which quantity both
 * units must belong to, and Factor rejects any other unit.
 */
using System;
using System.Collections.Generic;

namespace SydenorLib.Utils.Units
{
    /// <summary>
    /// Converts values between units of the same quantity. Information units are binary (1 KB = 1024 B).
    /// </summary>
    public static class UnitConverter
    {
        /// <summary>
        /// Tags each factor so that a unit of one quantity cannot be converted as a unit of
        /// another.
        /// </summary>
        private enum Quantity
        {
            Length,
            Speed,
            Energy,
            Mass,
            Pace,
            Information
        }

        /// <summary>
        /// The international mile; the mile-based speed and pace factors are derived from it.
        /// </summary>
        private const double MetersPerMile = 1609.344;

        // how much of the quantity's base unit one unit is
        private static readonly Dictionary<Unit, (Quantity Quantity, double Factor)> Factors =
            new Dictionary<Unit, (Quantity, double)>
            {
                { Unit.Meter, (Quantity.Length, 1) },
                { Unit.CentiMeter, (Quantity.Length, 0.01) },
                { Unit.Kilometer, (Quantity.Length, 1000) },
                { Unit.Inch, (Quantity.Length, 0.0254) },
                { Unit.Feets, (Quantity.Length, 0.3048) },
                { Unit.Mile, (Quantity.Length, MetersPerMile) },
                { Unit.MeterPerSecond, (Quantity.Speed, 1) },
                { Unit.KilometerPerHour, (Quantity.Speed, 1000 / 3600.0) },
                { Unit.MilePerHour, (Quantity.Speed, MetersPerMile / 3600) },
                { Unit.Joule, (Quantity.Energy, 1) },
                { Unit.Kilojoule, (Quantity.Energy, 1000) },
                { Unit.Kilogram, (Quantity.Mass, 1) },
                { Unit.Pound, (Quantity.Mass, 0.45359237) },
                { Unit.MinutePerKilometer, (Quantity.Pace, 1) },
                { Unit.MinutePerMile, (Quantity.Pace, 1000 / MetersPerMile) },
                { Unit.Byte, (Quantity.Information, 1) },
                { Unit.Kilobyte, (Quantity.Information, 1024) },
                { Unit.Megabyte, (Quantity.Information, 1024 * 1024) },
                { Unit.Gigabyte, (Quantity.Information, 1024 * 1024 * 1024) },
            };

        /// <summary>
        /// From and to must both be length units; each sibling method below has the same rule for
        /// its own quantity.
        /// </summary>
        public static double ConvertLength(double value, Unit from, Unit to) => Convert(value, from, to, Quantity.Length);

        public static double ConvertSpeed(double value, Unit from, Unit to) => Convert(value, from, to, Quantity.Speed);

        public static double ConvertEnergy(double value, Unit from, Unit to) => Convert(value, from, to, Quantity.Energy);

        public static double ConvertMass(double value, Unit from, Unit to) => Convert(value, from, to, Quantity.Mass);

        public static double ConvertPace(double value, Unit from, Unit to) => Convert(value, from, to, Quantity.Pace);

        public static double ConvertInformation(double value, Unit from, Unit to) => Convert(value, from, to, Quantity.Information);

        /// <summary>
        /// Gives a byte count in the target unit, e.g. 3145728 bytes to Megabyte gives 3. Counts
        /// above 2^53 lose precision when widened to double.
        /// </summary>
        public static double ConvertInformationFromBytes(long bytes, Unit to) => ConvertInformation(bytes, Unit.Byte, to);

        /// <summary>
        /// Example: 5 Kilometer to Mile is 5 × 1000 / 1609.344 ≈ 3.107. 5 MinutePerKilometer to
        /// MinutePerMile is 5 × 1 / (1000 / 1609.344) ≈ 8.047.
        /// </summary>
        private static double Convert(double value, Unit from, Unit to, Quantity quantity)
        {
            return value * Factor(from, quantity) / Factor(to, quantity);
        }

        /// <summary>
        /// Throws ArgumentException both for a unit missing from Factors and for a unit of another
        /// quantity. So ConvertLength(1, Unit.Pound, Unit.Meter) fails instead of mixing mass with
        /// length.
        /// </summary>
        private static double Factor(Unit unit, Quantity quantity)
        {
            if (Factors.TryGetValue(unit, out var entry) && entry.Quantity == quantity)
            {
                return entry.Factor;
            }

            throw new ArgumentException($"{unit} is not a unit of {quantity}", nameof(unit));
        }
    }
}
