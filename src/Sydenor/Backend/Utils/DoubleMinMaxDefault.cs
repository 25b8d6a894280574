/*
 * Rounds converted double limits to a fixed number of decimal places while keeping them inside the
 * unrounded range, so a shown minimum or maximum stays within what the base bounds allow.
 */
using System;
using SydenorLib.Utils.Units;

namespace Sydenor.Backend.Utils
{
    public class DoubleMinMaxDefault : ConvertibleMinMaxDefault<double>
    {
        private readonly int decimalPlaces;

        public DoubleMinMaxDefault(double min, double max, double def, Func<double, Unit, Unit, double> convertFunction,
            Unit metricUnit, Unit englishUnit, int decimalPlaces = 0) :
            base(min, max, def, convertFunction, metricUnit, englishUnit)
        {
            this.decimalPlaces = decimalPlaces;
        }

        public override double GetMin(UnitSystem unitSystem = UnitSystem.Metric)
        {
            var min = base.GetMin(unitSystem);
            var roundedMin = Math.Round(min, decimalPlaces);
            // If rounding fell below the true minimum, step up one unit in the last place: min
            // 1.234 with 2 places rounds to 1.23, which is below 1.234, so 1.24 is returned.
            return roundedMin < min ? Math.Round(roundedMin + 1 / Math.Pow(10, decimalPlaces), decimalPlaces) : roundedMin;
        }

        public override double GetMax(UnitSystem unitSystem = UnitSystem.Metric)
        {
            var max = base.GetMax(unitSystem);
            var roundedMax = Math.Round(max, decimalPlaces);
            // Mirror of GetMin: max 5.678 with 2 places rounds up to 5.68, which is above the
            // limit, so 5.67 is returned.
            return roundedMax > max ? Math.Round(roundedMax - 1 / Math.Pow(10, decimalPlaces), decimalPlaces) : roundedMax;
        }

        public override double GetDefault(UnitSystem unitSystem = UnitSystem.Metric)
        {
            // The default is rounded normally, with Math.Round ties to even, and is not clamped to
            // the rounded bounds.
            return Math.Round(base.GetDefault(unitSystem), decimalPlaces);
        }
    }
}
