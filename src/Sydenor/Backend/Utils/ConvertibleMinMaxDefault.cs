/*
 * Extends MinMaxDefault with unit conversion. Bounds and default are held in the metric unit and
 * converted on request to the English unit through the supplied convertFunction. Any unit system
 * other than Metric maps to the English unit in both Value and GetUnit.
 */
using System;
using SydenorLib.Utils.Units;

namespace Sydenor.Backend.Utils
{
    public class ConvertibleMinMaxDefault<T> : MinMaxDefault<T>
        where T : IComparable<T>
    {
        private readonly Unit metricUnit;
        private readonly Unit englishUnit;
        private readonly Func<T, Unit, Unit, T> convertFunction;

        public ConvertibleMinMaxDefault(T min, T max, T def, Func<T, Unit, Unit, T> convertFunction, Unit metricUnit,
            Unit englishUnit) : base(min, max, def)
        {
            this.convertFunction = convertFunction;
            this.metricUnit = metricUnit;
            this.englishUnit = englishUnit;
        }

        public bool IsValid(T value, UnitSystem unitSystem = UnitSystem.Metric)
        {
            // Converted bounds come from Value directly, not from the overridable GetMin and
            // GetMax, so a subclass's rounding of those does not change what passes here.
            return value.CompareTo(Value(Min, unitSystem)) >= 0 && value.CompareTo(Value(Max, unitSystem)) <= 0;
        }

        public T Convert(T value, UnitSystem fromSystem, UnitSystem toSystem = UnitSystem.Metric)
        {
            // Converts between the two units in either direction; when both systems are the same,
            // the function receives the same unit twice.
            return convertFunction(value, GetUnit(fromSystem), GetUnit(toSystem));
        }

        public virtual T GetMin(UnitSystem unitSystem = UnitSystem.Metric)
        {
            return Value(Min, unitSystem);
        }

        public virtual T GetMax(UnitSystem unitSystem = UnitSystem.Metric)
        {
            return Value(Max, unitSystem);
        }

        public virtual T GetDefault(UnitSystem unitSystem = UnitSystem.Metric)
        {
            return Value(Default, unitSystem);
        }

        /// <summary>
        /// Stored bounds are metric, so Metric returns them unchanged and every other system
        /// converts metric to English.
        /// </summary>
        private T Value(T value, UnitSystem unitSystem)
        {
            switch (unitSystem)
            {
                case UnitSystem.Metric:
                    return value;
                default:
                    return convertFunction(value, metricUnit, englishUnit);
            }
        }

        private Unit GetUnit(UnitSystem unitSystem)
        {
            switch (unitSystem)
            {
                case UnitSystem.Metric:
                    return metricUnit;
                default:
                    return englishUnit;
            }
        }
    }
}
