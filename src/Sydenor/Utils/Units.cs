/*
 * Turns raw measurements in fixed base units (meters, joules, meters per second, kilograms, watts,
 * bytes, minutes per kilometre) into display strings for a metric or imperial unit system. Each
 * quantity has shared static UnitFormatter instances; a Parts method picks a formatter, converting
 * and sometimes rescaling the value; a plain Format method passes those parts to
 * UnitFormatter.Format with UnitFormat.NumberOnly. Distance, energy and memory switch to a larger
 * unit past a bound worked out once from UnitConverter. Most unit-system methods return null for a
 * system that is neither Metric nor Imperial.
 */
using SydenorLib.Utils;
using SydenorLib.Utils.Formatters;
using SydenorLib.Utils.Units;
using System;
using Unit = SydenorLib.Utils.Units.Unit;

namespace Sydenor.Utils
{
    /// <summary>
    /// Stateless helpers. The formatter fields are shared readonly instances built at type
    /// initialisation, and every caller uses them.
    /// </summary>
    public static class Units
    {
        public const string NA = "N/A";

        #region Distance

        /// <summary>
        /// Centimetres with zero decimals. FormatHeightParts uses it for metric heights.
        /// </summary>
        public static readonly UnitFormatter CentiMetersFormatter = new UnitFormatter(Unit.CentiMeter, 0, DecimalPlacesFormat.MaximumDecimalPlaces);
        public static readonly UnitFormatter MetersFormatter = new UnitFormatter(Unit.Meter, 0, DecimalPlacesFormat.MaximumDecimalPlaces);
        /// <summary>
        /// Kilometres allow up to two decimals, while meters and feet show whole numbers.
        /// </summary>
        public static readonly UnitFormatter KilometresFormatter = new UnitFormatter(Unit.Kilometer, 2, DecimalPlacesFormat.MaximumDecimalPlaces);

        public static readonly UnitFormatter InchFormatter = new UnitFormatter(Unit.Inch, 0, DecimalPlacesFormat.MaximumDecimalPlaces);
        public static readonly UnitFormatter FeetsFormatter = new UnitFormatter(Unit.Feets, 0, DecimalPlacesFormat.MaximumDecimalPlaces);
        public static readonly UnitFormatter MilesFormatter = new UnitFormatter(Unit.Mile, 2, DecimalPlacesFormat.MaximumDecimalPlaces);

        /// <summary>
        /// One kilometre expressed in meters. Metric distances whose magnitude is below this stay
        /// in meters.
        /// </summary>
        private static readonly double MetersBound = UnitConverter.ConvertLength(1, Unit.Kilometer, Unit.Meter);
        /// <summary>
        /// The imperial switch is made on the value in feet, not on an exact mile, so from 1000 ft
        /// (about 305 m) distances show in miles.
        /// </summary>
        private static readonly double FeetsBound = 1000;

        /// <summary>
        /// Picks the unit by magnitude, so negative distances follow the same rule as positive
        /// ones. For example, 850 m stays in meters, and 1500 m goes to the kilometre formatter as
        /// 1.5.
        /// </summary>
        public static string[] FormatDistanceParts(double meters, UnitSystem unitSystem)
        {
            if (unitSystem == UnitSystem.Metric)
            {
                if (Math.Abs(meters) < MetersBound)
                    return MetersFormatter.FormatParts(meters);

                var km = UnitConverter.ConvertLength(meters, Unit.Meter, Unit.Kilometer);
                return KilometresFormatter.FormatParts(km);
            }

            if (unitSystem == UnitSystem.Imperial)
            {
                var feets = UnitConverter.ConvertLength(meters, Unit.Meter, Unit.Feets);
                if (Math.Abs(feets) < FeetsBound)
                    return FeetsFormatter.FormatParts(feets);

                var miles = UnitConverter.ConvertLength(meters, Unit.Meter, Unit.Mile);
                return MilesFormatter.FormatParts(miles);
            }

            // Neither Metric nor Imperial: no parts, and callers such as FormatDistance pass this
            // null along.
            return null;
        }

        public static string GetDistanceUnit(double meters, UnitSystem unitSystem, bool alwaysKmOrMiles = false, Unit sourceUnit = Unit.Meter)
        {
            return ConvertDistanceAndUnit(meters, unitSystem, alwaysKmOrMiles, sourceUnit).unit;
        }

        public static double ConvertDistance(double meters, UnitSystem unitSystem, bool alwaysKmOrMiles = false, Unit sourceUnit = Unit.Meter)
        {
            return ConvertDistanceAndUnit(meters, unitSystem, alwaysKmOrMiles, sourceUnit).value;
        }

        /// <summary>
        /// The first argument is in sourceUnit, not always meters. It is converted into meters or
        /// feet only to test the bound, and the returned value is converted again from sourceUnit
        /// into the chosen unit. Any system other than Imperial is treated as metric here. For
        /// example, 2500 m metric reaches the bound and returns 2.5 with the kilometre unit text;
        /// with alwaysKmOrMiles, 10 m returns 0.01 km.
        /// </summary>
        public static (double value, string unit) ConvertDistanceAndUnit(double meters, UnitSystem unitSystem, bool alwaysKmOrMiles = false, Unit sourceUnit = Unit.Meter)
        {
            Unit unit = unitSystem == UnitSystem.Imperial ? Unit.Feets : Unit.Meter;
            double bound = unitSystem == UnitSystem.Imperial ? FeetsBound : MetersBound;

            double value = UnitConverter.ConvertLength(meters, sourceUnit, unit);

            // The bound test uses the magnitude, so -1500 m also switches to kilometres.
            if (alwaysKmOrMiles || Math.Abs(value) >= bound)
                unit = unitSystem == UnitSystem.Imperial ? Unit.Mile : Unit.Kilometer;

            return (UnitConverter.ConvertLength(meters, sourceUnit, unit), UnitFormatter.FormatUnit(unit));
        }

        /// <summary>
        /// Works like the two-argument overload, except that above the bound it picks a
        /// caller-supplied formatter by size. The long one is for 10 or more, the short one for
        /// smaller values. The caller must pass non-null formatters for the system in use.
        /// </summary>
        public static string[] FormatDistanceParts(double meters, UnitSystem unitSystem, 
            UnitFormatter kilometersLong, UnitFormatter kilometersShort,
            UnitFormatter milesLong, UnitFormatter milesShort)
        {
            if (unitSystem == UnitSystem.Metric)
            {
                if (Math.Abs(meters) < MetersBound)
                    return MetersFormatter.FormatParts(meters);

                var km = UnitConverter.ConvertLength(meters, Unit.Meter, Unit.Kilometer);
                // The negated test also sends NaN to the long formatter. It compares without
                // Math.Abs, so any negative kilometre value takes the short formatter.
                if (!(km < 10))
                    return kilometersLong.FormatParts(km);
                return kilometersShort.FormatParts(km);
            }

            if (unitSystem == UnitSystem.Imperial)
            {
                var feets = UnitConverter.ConvertLength(meters, Unit.Meter, Unit.Feets);
                if (Math.Abs(feets) < FeetsBound)
                    return FeetsFormatter.FormatParts(feets);

                var miles = UnitConverter.ConvertLength(meters, Unit.Meter, Unit.Mile);
                // Same split for miles: 10 or more, and NaN, use milesLong; anything smaller uses
                // milesShort.
                if (!(miles < 10))
                    return milesLong.FormatParts(miles);
                return milesShort.FormatParts(miles);
            }

            return null;
        }

        public static string FormatDistance(double meters, UnitSystem unitSystem)
        {
            return UnitFormatter.Format(FormatDistanceParts(meters, unitSystem), UnitFormat.NumberOnly);
        }

        #endregion

        #region Energy

        public static readonly UnitFormatter JoulesFormatter = new UnitFormatter(Unit.Joule, 0, DecimalPlacesFormat.MaximumDecimalPlaces);
        public static readonly UnitFormatter KilojoulesFormatter = new UnitFormatter(Unit.Kilojoule, 0, DecimalPlacesFormat.MaximumDecimalPlaces);
        
        /// <summary>
        /// One kilojoule expressed in joules. Energies of smaller magnitude stay in joules.
        /// </summary>
        private static readonly double JoulesBound = UnitConverter.ConvertEnergy(1, Unit.Kilojoule, Unit.Joule);

        public static string[] FormatEnergyParts(double joules)
        {
            if (Math.Abs(joules) < JoulesBound)
                return JoulesFormatter.FormatParts(joules);
            
            // Despite its name, km holds kilojoules here.
            var km = UnitConverter.ConvertEnergy(joules, Unit.Joule, Unit.Kilojoule);
            return KilojoulesFormatter.FormatParts(km);
        }

        public static string FormatEnergy(double joules)
        {
            return UnitFormatter.Format(FormatEnergyParts(joules), UnitFormat.NumberOnly);
        }
        
        #endregion

        #region Climb/Elevation/Height

        /// <summary>
        /// Climb never switches to a larger unit: metric shows whole meters and imperial shows
        /// whole feet, however large the value.
        /// </summary>
        public static string[] FormatClimbParts(double meters, UnitSystem unitSystem)
        {
            if (unitSystem == UnitSystem.Metric)
                return MetersFormatter.FormatParts(meters);

            if (unitSystem == UnitSystem.Imperial)
            {
                var feets = UnitConverter.ConvertLength(meters, Unit.Meter, Unit.Feets);
                return FeetsFormatter.FormatParts(feets);
            }

            return null;
        }

        /// <summary>
        /// Any system other than Imperial gives meters. The input is read in sourceUnit, so a value
        /// already in feet can be passed with sourceUnit set to feet.
        /// </summary>
        public static double ConvertClimb(double meters, UnitSystem unitSystem, Unit sourceUnit = Unit.Meter)
        {
            Unit unit = unitSystem == UnitSystem.Imperial ? Unit.Feets : Unit.Meter;
            return UnitConverter.ConvertLength(meters, sourceUnit, unit);
        }

        /// <summary>
        /// The unit depends only on the system; sourceUnit does not change the result.
        /// </summary>
        public static string GetClimbUnit(UnitSystem unitSystem, Unit sourceUnit = Unit.Meter)
        {
            Unit unit = unitSystem == UnitSystem.Imperial ? Unit.Feets : Unit.Meter;
            return UnitFormatter.FormatUnit(unit);
        }

        public static string FormatClimb(double meters, UnitSystem unitSystem)
        {
            return UnitFormatter.Format(FormatClimbParts(meters, unitSystem), UnitFormat.NumberOnly);
        }

        #endregion

        #region Speed

        /// <summary>
        /// Speeds show with one decimal, in km/h or mph converted from meters per second.
        /// </summary>
        public static readonly UnitFormatter KilometersPerHourFormatter = new UnitFormatter(Unit.KilometerPerHour, 1, DecimalPlacesFormat.MaximumDecimalPlaces);
        public static readonly UnitFormatter MilesPerHourFormatter = new UnitFormatter(Unit.MilePerHour, 1, DecimalPlacesFormat.MaximumDecimalPlaces);

        public static string[] FormatSpeedParts(double metersPerSecond, UnitSystem unitSystem)
        {
            if (unitSystem == UnitSystem.Metric)
            {
                var kmph = UnitConverter.ConvertSpeed(metersPerSecond, Unit.MeterPerSecond, Unit.KilometerPerHour);
                return KilometersPerHourFormatter.FormatParts(kmph);
            }

            if (unitSystem == UnitSystem.Imperial)
            {
                var mph = UnitConverter.ConvertSpeed(metersPerSecond, Unit.MeterPerSecond, Unit.MilePerHour);
                return MilesPerHourFormatter.FormatParts(mph);
            }

            return null;
        }

        /// <summary>
        /// Same conversion as FormatSpeedParts, but it returns only the formatted number, without
        /// the unit text.
        /// </summary>
        public static string FormatSpeedValue(double metersPerSecond, UnitSystem unitSystem)
        {
            if (unitSystem == UnitSystem.Metric)
            {
                var kmph = UnitConverter.ConvertSpeed(metersPerSecond, Unit.MeterPerSecond, Unit.KilometerPerHour);
                return KilometersPerHourFormatter.FormatValue(kmph);
            }

            if (unitSystem == UnitSystem.Imperial)
            {
                var mph = UnitConverter.ConvertSpeed(metersPerSecond, Unit.MeterPerSecond, Unit.MilePerHour);
                return MilesPerHourFormatter.FormatValue(mph);
            }

            return null;
        }

        public static string FormatSpeed(double metersPerSecond, UnitSystem unitSystem)
        {
            return UnitFormatter.Format(FormatSpeedParts(metersPerSecond, unitSystem), UnitFormat.NumberOnly);
        }

        #endregion

        #region Weight

        /// <summary>
        /// Weight formatters use WholeDecimalPlaces with one decimal, unlike the
        /// MaximumDecimalPlaces setting used for most other quantities.
        /// </summary>
        public static readonly UnitFormatter KilogramsFormatter = new UnitFormatter(Unit.Kilogram, 1, DecimalPlacesFormat.WholeDecimalPlaces);
        public static readonly UnitFormatter PoundsFormatter = new UnitFormatter(Unit.Pound, 1, DecimalPlacesFormat.WholeDecimalPlaces);

        public static string[] FormatWeightParts(double kilograms, UnitSystem unitSystem)
        {
            if (unitSystem == UnitSystem.Metric)
                return KilogramsFormatter.FormatParts(kilograms);

            if (unitSystem == UnitSystem.Imperial)
            {
                var pounds = UnitConverter.ConvertMass(kilograms, Unit.Kilogram, Unit.Pound);
                return PoundsFormatter.FormatParts(pounds);
            }

            return null;
        }

        public static string FormatWeight(double kilograms, UnitSystem unitSystem)
        {
            return UnitFormatter.Format(FormatWeightParts(kilograms, unitSystem), UnitFormat.NumberOnly);
        }

        /// <summary>
        /// Height uses the small units, centimetres or inches, with no decimals. Nothing switches
        /// to meters or feet.
        /// </summary>
        public static string[] FormatHeightParts(double meters, UnitSystem unitSystem)
        {
            if (unitSystem == UnitSystem.Metric)
            {
                var centimeters = UnitConverter.ConvertLength(meters, Unit.Meter, Unit.CentiMeter);
                return CentiMetersFormatter.FormatParts(centimeters);
            }

            if (unitSystem == UnitSystem.Imperial)
            {
                var inches = UnitConverter.ConvertLength(meters, Unit.Meter, Unit.Inch);
                return InchFormatter.FormatParts(inches);
            }

            return null;
        }

        public static string FormatHeight(double meters, UnitSystem unitSystem)
        {
            return UnitFormatter.Format(FormatHeightParts(meters, unitSystem), UnitFormat.NumberOnly);
        }

        #endregion

        #region Power

        /// <summary>
        /// Watts always show as whole numbers. Power has no larger-unit switch.
        /// </summary>
        public static readonly UnitFormatter WattsFormatter = new UnitFormatter(Unit.Watt, 0, DecimalPlacesFormat.MaximumDecimalPlaces);

        public static string[] FormatPowerParts(double watts)
        {
            return WattsFormatter.FormatParts(watts);
        }

        public static string FormatPowerValue(double watts)
        {
            return WattsFormatter.FormatValue(watts);
        }

        public static string FormatPower(double watts)
        {
            return UnitFormatter.Format(FormatPowerParts(watts), UnitFormat.NumberOnly);
        }

        #endregion

        #region Slope

        /// <summary>
        /// Shares Unit.Percent with PercentFormatter but keeps one decimal instead of none.
        /// </summary>
        public static readonly UnitFormatter SlopeFormatter = new UnitFormatter(Unit.Percent, 1, DecimalPlacesFormat.MaximumDecimalPlaces);

        public static string[] FormatSlopeParts(double slope)
        {
            return SlopeFormatter.FormatParts(slope);
        }

        public static string FormatSlope(double slope)
        {
            return UnitFormatter.Format(FormatSlopeParts(slope), UnitFormat.NumberOnly);
        }

        #endregion

        #region HeartRate

        public static readonly UnitFormatter BeatsPerMinuteFormatter = new UnitFormatter(Unit.BeatsPerMinute, 0, DecimalPlacesFormat.MaximumDecimalPlaces);

        public static string[] FormatHeartRateParts(double beatsPerMinute)
        {
            return BeatsPerMinuteFormatter.FormatParts(beatsPerMinute);
        }

        public static string FormatHeartRateValue(double beatsPerMinute)
        {
            return BeatsPerMinuteFormatter.FormatValue(beatsPerMinute);
        }

        public static string FormatHeartRate(double beatsPerMinute)
        {
            return UnitFormatter.Format(FormatHeartRateParts(beatsPerMinute), UnitFormat.NumberOnly);
        }

        #endregion

        #region Cadence

        public static readonly UnitFormatter RevolutionsPerMinuteFormatter = new UnitFormatter(Unit.RevolutionsPerMinute, 0, DecimalPlacesFormat.MaximumDecimalPlaces);

        public static string[] FormatCadenceParts(double revolutionsPerMinute)
        {
            return RevolutionsPerMinuteFormatter.FormatParts(revolutionsPerMinute);
        }

        public static string FormatCadenceValue(double revolutionsPerMinute)
        {
            return RevolutionsPerMinuteFormatter.FormatValue(revolutionsPerMinute);
        }

        public static string FormatCadence(double revolutionsPerMinute)
        {
            return UnitFormatter.Format(FormatCadenceParts(revolutionsPerMinute), UnitFormat.NumberOnly);
        }

        #endregion

        #region SPM (steps per minute)

        public static readonly UnitFormatter StepsPerMinuteFormatter = new UnitFormatter(Unit.StepsPerMinute, 0, DecimalPlacesFormat.MaximumDecimalPlaces);

        public static string[] FormatStepsPerMinuteParts(double stepsPerMinute)
        {
            return StepsPerMinuteFormatter.FormatParts(stepsPerMinute);
        }

        public static string FormatStepsPerMinuteValue(double stepsPerMinute)
        {
            return StepsPerMinuteFormatter.FormatValue(stepsPerMinute);
        }

        public static string FormatStepsPerMinute(double stepsPerMinute)
        {
            return UnitFormatter.Format(FormatStepsPerMinuteParts(stepsPerMinute), UnitFormat.NumberOnly);
        }

        #endregion

        #region Pace

        /// <summary>
        /// The number comes from FormatPaceValue, and the unit text is per kilometre or per mile to
        /// match the conversion done there.
        /// </summary>
        public static string[] FormatPaceParts(double minutesPerKilometer, UnitSystem unitSystem)
        {
            string pace = FormatPaceValue(minutesPerKilometer, unitSystem);

            if (unitSystem == UnitSystem.Metric)
                return new[] { pace, UnitFormatter.FormatUnit(Unit.MinutePerKilometer) };

            if (unitSystem == UnitSystem.Imperial)
                return new[] { pace, UnitFormatter.FormatUnit(Unit.MinutePerMile) };

            return null;
        }

        /// <summary>
        /// Pace arrives as minutes per kilometre and is turned into seconds for TimeFormatter. For
        /// example, 5.5 min/km gives 330 seconds, shown in minute-seconds form. Imperial converts
        /// to minutes per mile first.
        /// </summary>
        public static string FormatPaceValue(double minutesPerKilometer, UnitSystem unitSystem)
        {
            if (unitSystem == UnitSystem.Metric)
                return TimeFormatter.Format(minutesPerKilometer * 60, TimeFormat.MinuteSeconds);

            if (unitSystem == UnitSystem.Imperial)
            {
                double minutesPerMile = UnitConverter.ConvertPace(minutesPerKilometer, Unit.MinutePerKilometer, Unit.MinutePerMile);
                return TimeFormatter.Format(minutesPerMile * 60, TimeFormat.MinuteSeconds);
            }

            return null;
        }

        public static string FormatPace(double minutesPerKilometer, UnitSystem unitSystem)
        {
            return UnitFormatter.Format(FormatPaceParts(minutesPerKilometer, unitSystem), UnitFormat.NumberOnly);
        }

        #endregion

        #region Memory

        public static readonly UnitFormatter BytesFormatter = new UnitFormatter(Unit.Byte, 0, DecimalPlacesFormat.MaximumDecimalPlaces);
        public static readonly UnitFormatter KilobytesFormatter = new UnitFormatter(Unit.Kilobyte, 0, DecimalPlacesFormat.MaximumDecimalPlaces);
        public static readonly UnitFormatter MegabytesFormatter = new UnitFormatter(Unit.Megabyte, 1, DecimalPlacesFormat.MaximumDecimalPlaces);
        public static readonly UnitFormatter GigabytesFormatter = new UnitFormatter(Unit.Gigabyte, 2, DecimalPlacesFormat.MaximumDecimalPlaces);

        /// <summary>
        /// Byte counts of one kilobyte, one megabyte and one gigabyte, as UnitConverter defines
        /// them. They are computed once and used as the upper bounds of each tier.
        /// </summary>
        private static readonly double BytesBound = UnitConverter.ConvertInformation(1, Unit.Kilobyte, Unit.Byte);
        private static readonly double KilobytesBound = UnitConverter.ConvertInformation(1, Unit.Megabyte, Unit.Byte);
        private static readonly double MegabytesBound = UnitConverter.ConvertInformation(1, Unit.Gigabyte, Unit.Byte);

        /// <summary>
        /// The value and the formatter must come from the same GetMemoryFormatter call, because the
        /// value is already scaled into that formatter's unit.
        /// </summary>
        public static string[] FormatMemoryParts(double bytes)
        {
            var formatter = GetMemoryFormatter(bytes, out var value);
            return formatter.FormatParts(value);
        }

        public static string FormatMemory(double bytes)
        {
            return UnitFormatter.Format(FormatMemoryParts(bytes), UnitFormat.NumberOnly);
        }

        /// <summary>
        /// Tests the magnitude against rising bounds and returns the first tier it falls below,
        /// with value converted into that tier's unit. Anything at or above one gigabyte uses
        /// gigabytes with up to two decimals. Megabytes get one decimal, and bytes and kilobytes
        /// none.
        /// </summary>
        public static UnitFormatter GetMemoryFormatter(double bytes, out double value)
        {
            if (Math.Abs(bytes) < BytesBound)
            {
                value = bytes;
                return BytesFormatter;
            }

            if (Math.Abs(bytes) < KilobytesBound)
            {
                value = UnitConverter.ConvertInformation(bytes, Unit.Byte, Unit.Kilobyte);
                return KilobytesFormatter;
            }

            if (Math.Abs(bytes) < MegabytesBound)
            {
                value = UnitConverter.ConvertInformation(bytes, Unit.Byte, Unit.Megabyte);
                return MegabytesFormatter;
            }

            value = UnitConverter.ConvertInformation(bytes, Unit.Byte, Unit.Gigabyte);
            return GigabytesFormatter;
        }

        #endregion

        #region Zone
        /// <summary>
        /// Pairs the display label from FormatZone with the zone unit text.
        /// </summary>
        public static string[] FormatZoneParts(int zoneIndex)
        {
            return new[] { FormatZone(zoneIndex), UnitFormatter.FormatUnit(Unit.Zone) };
        }

        /// <summary>
        /// The index is zero-based, and the label is one-based: index 0 gives "Z1", index 4 gives
        /// "Z5".
        /// </summary>
        public static string FormatZone(int zoneIndex)
        {
            return $"Z{zoneIndex + 1}";
        }
        #endregion

        #region FTP
        /// <summary>
        /// FTP percentages show as whole numbers.
        /// </summary>
        public static readonly UnitFormatter FtpFormatter = new UnitFormatter(Unit.FTP, 0, DecimalPlacesFormat.MaximumDecimalPlaces);

        public static string[] FormatFtpParts(double ftpPercent)
        {
            return FtpFormatter.FormatParts(ftpPercent);
        }

        public static string FormatFtpValue(double ftpPercent)
        {
            return FtpFormatter.FormatValue(ftpPercent);
        }

        public static string FormatFtp(double ftpPercent)
        {
            return UnitFormatter.Format(FormatFtpParts(ftpPercent), UnitFormat.NumberOnly);
        }
        #endregion

        #region W/kg

        /// <summary>
        /// Up to one decimal below 10 W/kg. WattKgAbove10Formatter drops decimals at 10 and above,
        /// but only FormatWkgValue chooses between them.
        /// </summary>
        public static readonly UnitFormatter WattKgFormatter = new UnitFormatter(Unit.WattKg, 1, DecimalPlacesFormat.MaximumDecimalPlaces);
        public static readonly UnitFormatter WattKgAbove10Formatter = new UnitFormatter(Unit.WattKg, 0, DecimalPlacesFormat.MaximumDecimalPlaces);
        public static readonly UnitFormatter TssFormatter = new UnitFormatter(Unit.TSS, 0, DecimalPlacesFormat.MaximumDecimalPlaces);

        /// <summary>
        /// Always uses the one-decimal formatter, so FormatWkg does not switch at 10 the way
        /// FormatWkgValue does.
        /// </summary>
        public static string[] FormatWkgParts(double wkgValue)
        {
            return WattKgFormatter.FormatParts(wkgValue);
        }

        public static string FormatWkgValue(double wkgValue)
        {
            // For example, 12.34 goes to the zero-decimal formatter and 9.87 to the one-decimal
            // one.
            if(wkgValue >= 10)
                return WattKgAbove10Formatter.FormatValue(wkgValue);

            return WattKgFormatter.FormatValue(wkgValue);
        }

        public static string FormatWkg(double wkgValue)
        {
            return UnitFormatter.Format(FormatWkgParts(wkgValue), UnitFormat.NumberOnly);
        }

        #endregion

        #region Percent

        /// <summary>
        /// Whole-number percent formatter, as opposed to the one-decimal SlopeFormatter.
        /// </summary>
        public static readonly UnitFormatter PercentFormatter = new UnitFormatter(Unit.Percent, 0, DecimalPlacesFormat.MaximumDecimalPlaces);

        #endregion
    }
}
