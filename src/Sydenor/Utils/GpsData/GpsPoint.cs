/*
 * Holds one track point: position, elevation, time, speed, precision and fix. It also offers two
 * ways to measure the distance in metres to another point: an exact spherical formula and a faster
 * flat approximation.
 */
using System;

namespace Sydenor.Utils.GpsData
{
    /// <summary>One GPS track point. Precision is the dilution of precision x100 (GPSP), Fix 0/2/3 (GPSF).</summary>
    public class GpsPoint
    {
        /// <summary>
        /// Mean Earth radius in metres; both distance methods scale their angles by it.
        /// </summary>
        private const double EarthRadius = 6371000.0;

        public GpsPoint()
        {
        }

        public GpsPoint(GpsPoint other)
        {
            Latitude = other.Latitude;
            Longitude = other.Longitude;
            Elevation = other.Elevation;
            Time = other.Time;
            // The copy constructor also carries OriginalTime, which no other constructor sets.
            OriginalTime = other.OriginalTime;
            Speed = other.Speed;
            Precision = other.Precision;
            Fix = other.Fix;
        }

        /// <summary>
        /// Speed, Precision, Fix and OriginalTime keep their zero or default values.
        /// </summary>
        public GpsPoint(double latitude, double longitude, double elevation, DateTime time)
        {
            Latitude = latitude;
            Longitude = longitude;
            Elevation = elevation;
            Time = time;
        }

        public GpsPoint(double latitude, double longitude, double elevation, DateTime? time, double speed, double precision, int fix)
        {
            Latitude = latitude;
            Longitude = longitude;
            Elevation = elevation;
            // A missing time becomes default(DateTime), the minimum value, rather than null.
            Time = time ?? default;
            Speed = speed;
            // Precision is truncated toward zero; for example, 149.7 becomes 149.
            Precision = (int)precision;
            Fix = fix;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Elevation { get; set; }
        public DateTime Time { get; set; }
        public DateTime OriginalTime { get; set; }
        public double Speed { get; set; }
        public int Precision { get; set; }
        public int Fix { get; set; }

        /// <summary>Great-circle (haversine) distance in metres.</summary>
        public double DistanceTo(GpsPoint other)
        {
            var lat1 = ToRadians(Latitude);
            var lat2 = ToRadians(other.Latitude);
            var dLat = lat2 - lat1;
            var dLon = ToRadians(other.Longitude - Longitude);
            // This is the haversine of the central angle; it lies between 0 and 1 for valid
            // coordinates.
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                    Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // The atan2 form turns the haversine into the central angle, which is then multiplied
            // by the radius to give metres.
            return 2 * EarthRadius * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        /// <summary>Flat-earth (equirectangular) distance in metres, good for nearby points.</summary>
        public double PythagoreanDistanceTo(GpsPoint other)
        {
            // The longitude difference is shrunk by the cosine of the mean latitude; at 60° a
            // degree of longitude counts half a degree of latitude.
            var x = ToRadians(other.Longitude - Longitude) * Math.Cos(ToRadians((Latitude + other.Latitude) / 2));
            var y = ToRadians(other.Latitude - Latitude);
            return Math.Sqrt(x * x + y * y) * EarthRadius;
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }
    }
}
