/*
 * Computes the sun's azimuth and apparent elevation for a place and a UTC time. GetAzEl turns the
 * time into Julian centuries, derives the sun's declination and the equation of time, then the
 * local hour angle, and from those the zenith and azimuth angles; Refraction adds the atmospheric
 * lift to the elevation, and Mod wraps angles and minutes into positive ranges.
 */
using System;

namespace Sydenor.Utils.Utils
{
    /// <summary>
    /// Sun position after NOAA's solar calculator equations (Meeus, Astronomical Algorithms),
    /// with NOAA's approximate atmospheric refraction correction.
    /// </summary>
    public static class SunPosition
    {
        private const double Rad = Math.PI / 180;

        /// <summary>Azimuth (degrees clockwise from north) and apparent elevation (degrees) of the sun.</summary>
        public static (double azimuth, double elevation) GetAzEl(double latitude, double longitude, DateTime utc)
        {
            // OADate counts days as a double, and adding 2415018.5 turns that count into a Julian
            // day.
            double julianDay = utc.ToOADate() + 2415018.5;
            double t = (julianDay - 2451545) / 36525; // Julian centuries since J2000.0

            double meanLong = Mod(280.46646 + t * (36000.76983 + t * 0.0003032), 360);
            double meanAnom = 357.52911 + t * (35999.05029 - 0.0001537 * t);
            double eccent = 0.016708634 - t * (0.000042037 + 0.0000001267 * t);
            double center = Math.Sin(meanAnom * Rad) * (1.914602 - t * (0.004817 + 0.000014 * t))
                            + Math.Sin(2 * meanAnom * Rad) * (0.019993 - 0.000101 * t)
                            + Math.Sin(3 * meanAnom * Rad) * 0.000289;
            double omega = (125.04 - 1934.136 * t) * Rad;
            // Apparent longitude: true longitude (mean longitude plus the equation of centre)
            // corrected for aberration and nutation through omega.
            double appLong = meanLong + center - 0.00569 - 0.00478 * Math.Sin(omega);
            double meanObliq = 23 + (26 + (21.448 - t * (46.815 + t * (0.00059 - t * 0.001813))) / 60) / 60;
            double obliq = (meanObliq + 0.00256 * Math.Cos(omega)) * Rad;
            double declin = Math.Asin(Math.Sin(obliq) * Math.Sin(appLong * Rad));

            double y = Math.Tan(obliq / 2) * Math.Tan(obliq / 2);
            double l0 = meanLong * Rad;
            double m = meanAnom * Rad;
            // The result is in radians, and 4 / Rad turns it into minutes of time, since one
            // degree of rotation is four minutes.
            double eqTime = 4 / Rad * (y * Math.Sin(2 * l0) - 2 * eccent * Math.Sin(m)
                                       + 4 * eccent * y * Math.Sin(m) * Math.Cos(2 * l0)
                                       - 0.5 * y * y * Math.Sin(4 * l0) - 1.25 * eccent * eccent * Math.Sin(2 * m));

            // Longitude is east-positive here: each degree east adds four minutes of solar time,
            // and the sum is wrapped into one day of 1440 minutes.
            double trueSolarMinutes = Mod(utc.TimeOfDay.TotalMinutes + eqTime + 4 * longitude, 1440);
            // Zero at true solar noon, negative before it: 720 minutes gives 0°, 540 minutes gives
            // -45°.
            double hourAngle = trueSolarMinutes / 4 - 180;

            double lat = latitude * Rad;
            double cosZenith = Math.Sin(lat) * Math.Sin(declin) + Math.Cos(lat) * Math.Cos(declin) * Math.Cos(hourAngle * Rad);
            // The clamp keeps rounding errors slightly beyond ±1 from making Acos return NaN.
            double zenith = Math.Acos(Math.Clamp(cosZenith, -1, 1));

            double cosAz = (Math.Sin(lat) * Math.Cos(zenith) - Math.Sin(declin)) / (Math.Cos(lat) * Math.Sin(zenith));
            double az = Math.Acos(Math.Clamp(cosAz, -1, 1)) / Rad;
            // Afternoon (positive hour angle) and morning take different branches, so the azimuth
            // is measured clockwise from north over the whole 0..360 range.
            double azimuth = hourAngle > 0 ? Mod(az + 180, 360) : Mod(540 - az, 360);

            double elevation = 90 - zenith / Rad;
            // The refraction is worked out from the geometric elevation and then added to it.
            return (azimuth, elevation + Refraction(elevation));
        }

        // NOAA's approximation, in degrees.
        private static double Refraction(double elevation)
        {
            // Above 85° the refraction is treated as zero.
            if (elevation > 85)
                return 0;

            double tan = Math.Tan(elevation * Rad);
            double arcSeconds;
            // Three bands: a tangent series above 5°, a polynomial down to -0.575°, and a single
            // tangent term below that.
            if (elevation > 5)
                arcSeconds = 58.1 / tan - 0.07 / Math.Pow(tan, 3) + 0.000086 / Math.Pow(tan, 5);
            else if (elevation > -0.575)
                arcSeconds = 1735 + elevation * (-518.2 + elevation * (103.4 + elevation * (-12.79 + elevation * 0.711)));
            else
                arcSeconds = -20.774 / tan;
            // The bands give arcseconds; dividing by 3600 gives degrees.
            return arcSeconds / 3600;
        }

        private static double Mod(double value, double divisor)
        {
            double r = value % divisor;
            // Unlike %, the result is never negative: -30 % 360 gives -30, which becomes 330.
            return r < 0 ? r + divisor : r;
        }
    }
}
