/*
 * Converts degrees to radians to compute the initial great-circle bearing between two
 * latitude/longitude points, and folds a signed bearing into [0, 360).
 */
using System;

namespace SydenorLib.GeoMaths
{
    public static class GeoMath
    {
        private const double DegToRad = Math.PI / 180.0;

        /// <summary>Initial great-circle bearing in degrees (-180, 180], 0 = north, 90 = east.</summary>
        public static double BearingTo(double lat1, double lon1, double lat2, double lon2)
        {
            var phi1 = lat1 * DegToRad;
            var phi2 = lat2 * DegToRad;
            var dLambda = (lon2 - lon1) * DegToRad;

            var y = Math.Sin(dLambda) * Math.Cos(phi2);
            var x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(dLambda);
            // Atan2 yields (-180, 180] degrees; from (0, 0) to (0, 1) y is positive and x is 0,
            // giving 90, due east.
            return Math.Atan2(y, x) / DegToRad;
        }

        /// <summary>Bearing normalized to [0, 360).</summary>
        public static double ToBearing360(double bearing)
        {
            var result = bearing % 360.0;
            // C# % keeps the dividend's sign, so -90 % 360 is -90, shifted here to 270.
            return result < 0 ? result + 360.0 : result;
        }
    }
}
