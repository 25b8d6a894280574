// Replacement for the GeoTimeZone package (not served by any registry here), written from its callers.
// Instead of the package's zone polygons it takes the zone of the nearest representative place (ZoneTable);
// far from every place (open sea, ice caps) it answers the nautical zone Etc/GMT±N from the longitude.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GeoTimeZone
{
    public static class TimeZoneLookup
    {
        // Farther than this from every listed place counts as open sea.
        private const double MaxLandDistanceKm = 1000;
        private const double EarthRadiusKm = 6371;

        private static readonly List<(string zone, double lat, double lon)> Places = LoadPlaces();

        /// <summary>
        /// Near a border this answers whichever zone has the closer listed place; the package
        /// answers the zone whose polygon holds the point.
        /// </summary>
        public static TimeZoneResult GetTimeZone(double latitude, double longitude)
        {
            string best = null;
            double bestKm = double.MaxValue;
            foreach ((string zone, double lat, double lon) in Places)
            {
                double km = DistanceKm(latitude, longitude, lat, lon);
                if (km < bestKm)
                {
                    bestKm = km;
                    best = zone;
                }
            }

            return new TimeZoneResult(bestKm <= MaxLandDistanceKm ? best : NauticalZone(longitude));
        }

        // Etc/GMT+N is N hours behind UTC (the sign is inverted in the tz database).
        private static string NauticalZone(double longitude)
        {
            int hours = (int)Math.Round(-longitude / 15.0);
            return hours == 0 ? "Etc/GMT" : "Etc/GMT" + (hours > 0 ? "+" : "-") + Math.Abs(hours);
        }

        private static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
        {
            double rad = Math.PI / 180;
            double dLat = (lat2 - lat1) * rad;
            double dLon = (lon2 - lon1) * rad;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                       + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * EarthRadiusKm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        private static List<(string, double, double)> LoadPlaces()
        {
            var places = new List<(string, double, double)>();
            foreach (string line in ZoneTable.Lines)
            {
                string[] parts = line.Split(' ');
                for (int i = 1; i + 1 < parts.Length; i += 2)
                {
                    places.Add((parts[0], double.Parse(parts[i], CultureInfo.InvariantCulture),
                        double.Parse(parts[i + 1], CultureInfo.InvariantCulture)));
                }
            }

            return places;
        }
    }
}
