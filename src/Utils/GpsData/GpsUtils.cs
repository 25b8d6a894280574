/*
 * Static geographic helpers over arrays of GpsDataPoint: cutting a distance window out of a track,
 * rescaling and resampling its distances, finding the nearest vertex or projected segment point to
 * a position, measuring distance with flat, degree-space and haversine formulas, smoothing
 * altitudes and bearings, and writing CSV or GPX output. The methods share no state. Nearest-point
 * searches rest on HaversineDistance, and the interpolated search combines NearestPointOnLine with
 * PythagoreanDistance. Trimming, rescaling and resampling read RelativeDistance as a running total
 * that grows along the array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Sydenor.Backend.AR.Model;
using Sydenor.Utils.GpsData;
using SydenorLib.GeoMaths;
using UnityEngine;

namespace Utils.GpsData
{
    internal static class GpsUtils
    {
        //constants in meters
        private const double EquatorialCircumference = 40075017;
        /// <summary>
        /// The circumferences turn degree differences into meters in PythagoreanDistance, and the
        /// radii feed CalculateRadiusAtLatitude.
        /// </summary>
        private const double PolarCircumference = 40007863;
        private const double EquatorialRadius = 6378137;
        private const double PolarRadius = 6356752;

        /// <summary>
        /// Walks consecutive point pairs and keeps the stretch between startDist and endDist,
        /// rebased so the output starts at distance 0. With distances 0,10,20,30, startDist 5 and
        /// endDist 25, the result is an interpolated point at 0, copies at 5 and 15, and an
        /// interpolated point at 20. Fewer than two input points give an empty result.
        /// </summary>
        public static Sydenor.Backend.AR.Model.GpsData TrimGpsData(Sydenor.Backend.AR.Model.GpsData data, float startDist, float endDist)
        {
            List<GpsDataPoint> points = new List<GpsDataPoint>();
            Sydenor.Backend.AR.Model.GpsDataPoint[] dataPoints = data.DataPoints();
            for (int i = 1; i < dataPoints.Length; i++)
            {
                var a = dataPoints[i - 1];
                var b = dataPoints[i];

                // Segments that end at or before startDist lie wholly outside the window.
                if (b.RelativeDistance <= startDist) continue;

                // This is the segment that crosses startDist, so a start point is interpolated on
                // it. Mathf.InverseLerp returns a value clamped to 0..1.
                if (a.RelativeDistance <= startDist)
                {
                    float t = Mathf.InverseLerp(a.RelativeDistance, b.RelativeDistance, startDist);
                    GpsDataPoint dataPoint = new GpsDataPoint
                    {
                        Altitude = Mathf.Lerp(a.Altitude, b.Altitude, t),
                        Latitude = Lerp(a.Latitude, b.Latitude, t),
                        Longitude = Lerp(a.Longitude, b.Longitude, t),
                        RelativeDistance = 0,
                        RelativeTime = Mathf.Lerp(a.RelativeTime, b.RelativeTime, t)
                    };
                    points.Add(dataPoint);
                }
                // The first segment that passes endDist gets an interpolated end point, and break
                // stops the walk. If no segment passes endDist, the track simply ends at the last
                // copied point.
                if (b.RelativeDistance > endDist)
                {
                    float t = Mathf.InverseLerp(a.RelativeDistance, b.RelativeDistance, endDist);
                    GpsDataPoint dataPoint = new GpsDataPoint
                    {
                        Altitude = Mathf.Lerp(a.Altitude, b.Altitude, t),
                        Latitude = Lerp(a.Latitude, b.Latitude, t),
                        Longitude = Lerp(a.Longitude, b.Longitude, t),
                        RelativeDistance = endDist - startDist,
                        RelativeTime = Mathf.Lerp(a.RelativeTime, b.RelativeTime, t)
                    };
                    points.Add(dataPoint);
                    break;
                }
                else
                {
                    GpsDataPoint dataPoint = new GpsDataPoint
                    {
                        Altitude = b.Altitude,
                        Longitude = b.Longitude,
                        Latitude = b.Latitude,
                        RelativeDistance = b.RelativeDistance - startDist,
                        RelativeTime = b.RelativeTime
                    };
                    points.Add(dataPoint);
                }
            }

            return new Sydenor.Backend.AR.Model.GpsData(points);
        }

        /// <summary>
        /// Builds CSV text with a header row and a 1-based ID per point. Invariant culture keeps
        /// '.' as the decimal separator so commas only separate fields, and "G17" keeps full double
        /// precision for latitude and longitude.
        /// </summary>
        public static string GenerateGpsFile(Sydenor.Backend.AR.Model.GpsData data)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("ID,lat,lon,ele,time,dist");

            for (var i = 0; i < data.DataCount; i++)
            {
                var point = data.DataPoint(i);

                sb.AppendLine(
                    $"{i + 1},{point.Latitude.ToString("G17", System.Globalization.CultureInfo.InvariantCulture)}," +
                    $"{point.Longitude.ToString("G17", System.Globalization.CultureInfo.InvariantCulture)}," +
                    $"{point.Altitude.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
                    $"{point.RelativeTime.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
                    $"{point.RelativeDistance.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
                );
            }

            return sb.ToString();
        }

        /// <summary>
        /// Flat-earth approximation: latitude degrees are scaled by polar circumference/360, so
        /// 0.001° is about 111.13 m. Longitude degrees are scaled by the equatorial figure times
        /// cos(lat2), and the altitude difference is added as a third axis. The error grows with
        /// the separation of the points.
        /// </summary>
        public static double PythagoreanDistance(double lat1, double lng1, double alt1, double lat2, double lng2, double alt2)
        {
            double latDif = (lat1 - lat2) * PolarCircumference / 360.0;
            double lngDif = (lng1 - lng2) * EquatorialCircumference * Math.Cos(lat2 * Math.PI / 180.0) / 360.0;
            double altDif = alt1 - alt2;
            
            return Math.Sqrt(latDif * latDif + lngDif * lngDif + altDif * altDif);
        }
        
        public static double PythagoreanDistance(GpsDataPoint a, GpsDataPoint b) => PythagoreanDistance(
            a.Latitude, a.Longitude, a.Altitude,
            b.Latitude, b.Longitude, b.Altitude);

        /// <summary>
        /// Plain Euclidean distance in degrees. It ignores altitude and the shrinking of longitude
        /// degrees with latitude, so the result is not in meters.
        /// </summary>
        public static double TrivialDistance(GpsDataPoint a, GpsDataPoint b)
        {
            var latDif = (a.Latitude - b.Latitude);
            var lngDif = (a.Longitude - b.Longitude);
            return Math.Sqrt(latDif * latDif + lngDif * lngDif);
        }

        /// <summary>
        /// Linear haversine scan in which strict &lt; keeps the earliest of equally near points. An
        /// empty trajectory returns index 0 with smallestDistance left at float.MaxValue.
        /// </summary>
        public static int FindNearestPointIndex(GpsDataPoint[] trajectory, GpsDataPoint point, out float smallestDistance)
        {
            var nearestPointIndex = 0;
            smallestDistance = float.MaxValue;
            for(int i = 0; i < trajectory.Length; ++i)
            { 
                var candidate = trajectory[i];
                double distance = HaversineDistance(point, candidate);
                if (distance < smallestDistance)
                {
                    smallestDistance = (float) distance;
                    nearestPointIndex = i;
                }
            }

            return nearestPointIndex;
        }

        /// <summary>
        /// Repeatedly takes the haversine-nearest point and drops it when its altitude change
        /// relative to previousPoint exceeds 0.3 of their 3D distance. For example, 4 m of rise
        /// over 10 m gives 0.4, so that point is dropped. originalIndices maps positions in the
        /// shrinking array back to the caller's indexing. The loop runs until its counter of 100 is
        /// spent, and smallestDistance holds the last search's result.
        /// </summary>
        public static int FindNearestPointIndexAngleLimited(GpsDataPoint[] trajectory, GpsDataPoint neighbour, GpsDataPoint previousPoint, out float smallestDistance)
        {
            smallestDistance = 0;
            var nearestPointIndex = 0;
            var originalIndices = Enumerable.Range(0, trajectory.Length).ToArray();
            var originalIndex = 0;
            var maxRepeats = 100;
            while (maxRepeats-- > 0)
            {
                nearestPointIndex = FindNearestPointIndex(trajectory, neighbour, out smallestDistance);
                originalIndex = originalIndices[nearestPointIndex];
                float dist = (float) PythagoreanDistance(trajectory[nearestPointIndex], previousPoint);
                if (Mathf.Abs(trajectory[nearestPointIndex].Altitude - previousPoint.Altitude) / dist > 0.3f)
                {
                    // Both arrays are filtered with the same index so they stay aligned. ToArray
                    // runs each filter at once, while nearestPointIndex still holds the rejected
                    // position.
                    trajectory = trajectory.Where((_, i) => i != nearestPointIndex).ToArray();
                    originalIndices = originalIndices.Where((_, i) => i != nearestPointIndex).ToArray();
                }
            }
            
            return originalIndex;
        }
        
        public static double HaversineDistance(GpsDataPoint a, GpsDataPoint b) => HaversineDistance(a.Latitude, a.Longitude, b.Latitude, b.Longitude);
        
        /// <summary>
        /// Haversine central angle c, in the numerically steadier Atan2 form, scaled by the
        /// ellipsoid radius at lat2. One degree of latitude at the equator gives 6378137 × π/180 ≈
        /// 111319 m.
        /// </summary>
        public static double HaversineDistance(double lat1, double lng1, double lat2, double lng2)
        {
            double radius = CalculateRadiusAtLatitude(lat2);
            double radLat1 = lat1 * Math.PI / 180;
            double radLat2 = lat2 * Math.PI / 180;
            double deltaLat = (lat2 - lat1) * Math.PI / 180;
            double deltaLng = (lng2 - lng1) * Math.PI / 180;
            double a = Math.Pow(Math.Sin(deltaLat / 2), 2) + Math.Cos(radLat1) * Math.Cos(radLat2) * Math.Pow(Math.Sin(deltaLng / 2), 2);
    
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return radius * c;
        }

        /// <summary>
        /// Geocentric radius of the ellipsoid at a latitude, sqrt(((a²cosφ)² + (b²sinφ)²) / ((a
        /// cosφ)² + (b sinφ)²)). It gives 6378137 at 0° and 6356752 at ±90°.
        /// </summary>
        private static double CalculateRadiusAtLatitude(double latitude)
        {
            double radLat = latitude * Math.PI / 180;
            double cosLat = Math.Cos(radLat);
            double sinLat = Math.Sin(radLat);

            double numerator = Math.Pow((EquatorialRadius * EquatorialRadius) * cosLat, 2) + Math.Pow((PolarRadius * PolarRadius) * sinLat, 2);

            double denominator = Math.Pow(EquatorialRadius * cosLat, 2) + Math.Pow(PolarRadius * sinLat, 2);

            return Math.Sqrt(numerator / denominator);
        }
        
        /// <summary>
        /// An index of -1 triggers a nearest-vertex search; any other value is used directly. At
        /// least two points are needed, since end vertices read a neighbour.
        /// </summary>
        public static (GpsDataPoint nearest, double distance) FindNearestPointInterpolated(GpsDataPoint[] trajectory, GpsDataPoint d, int index = -1)
        {
            var i = index == -1 ? FindNearestPointIndex(trajectory, d, out _) : index;
            var nearestPoint = trajectory[i];
            // An interior vertex is compared with its projections onto both adjacent segments.
            // Projections are clamped to their segments, so p1 or p2 may equal the vertex itself.
            // Strict < sends ties to the projections.
            if (i > 0 && i < trajectory.Length - 1)
            {
                int j = i - 1, k = i + 1;
                var prevPoint = trajectory[j];
                var nextPoint = trajectory[k];
                var p1 = NearestPointOnLine(nearestPoint, prevPoint, d);
                var p2 = NearestPointOnLine(nearestPoint, nextPoint, d);
                double dist1 = PythagoreanDistance(p1, d);
                double dist2 = PythagoreanDistance(p2, d);
                double distMid = PythagoreanDistance(nearestPoint, d);
                var isMid = distMid < dist1 && distMid < dist2;
                return isMid
                    ? (nearestPoint, distMid)
                    : dist1 < dist2 ? (p1, dist1) : (p2, dist2);
            }

            // At index 0 the only segment runs to point 1; otherwise i is the last index and the
            // segment runs to the second-to-last point.
            int neighbour = i == 0 ? 1 : trajectory.Length - 2;
            var pp = NearestPointOnLine(trajectory[neighbour], nearestPoint, d);
            var ppDist = PythagoreanDistance(pp, d);
            return (pp, ppDist);
        }

        /// <summary>
        /// Scales every RelativeDistance by totalDistance over the last point's distance, so the
        /// track ends exactly at totalDistance. With a last distance of 800 and a total of 1000 the
        /// factor is 1.25, and 400 becomes 500. A single point gets distance 0 in place, and that
        /// same array is returned.
        /// </summary>
        public static GpsDataPoint[] RescaleTrajectory(GpsDataPoint[] trajectory, float totalDistance)
        {
            if (trajectory.Length <= 1)
            {
                if (trajectory.Length == 1)
                    trajectory[0].RelativeDistance = 0;
                return trajectory;
            }

            GpsDataPoint[] result = new GpsDataPoint[trajectory.Length];
            float trajectoryTotalDistance = trajectory[trajectory.Length - 1].RelativeDistance;

            float scaleFactor = totalDistance / trajectoryTotalDistance;

            for (int i = 0; i < trajectory.Length; i++)
            {
                result[i] = trajectory[i];
                result[i].RelativeDistance = trajectory[i].RelativeDistance * scaleFactor;
            }

            return result;
        }


        /// <summary>
        /// Find the nearest point on a line to a given point.
        /// </summary>
        public static GpsDataPoint NearestPointOnLine(GpsDataPoint linePointA, GpsDataPoint linePointB,
            GpsDataPoint point)
        {
            // Latitude and longitude are treated as planar x/y. t is the projection of point onto
            // the segment from A to B, as a fraction of the segment. For A(0,0), B(0,2) and point
            // (1,1), t = 2/4 = 0.5, giving (0,1).
            var dx = linePointB.Latitude - linePointA.Latitude;
            var dy = linePointB.Longitude - linePointA.Longitude;
            var px = point.Latitude - linePointA.Latitude;
            var py = point.Longitude - linePointA.Longitude;

            var lenSquared = dx * dx + dy * dy;

            // double.Epsilon is the smallest positive double, so this test catches coincident
            // endpoints, which would otherwise divide by zero.
            if (lenSquared <= double.Epsilon)
            {
                return linePointA;
            }

            var t = (px * dx + py * dy) / lenSquared;

            // Projections before A or past B are clamped by returning that endpoint unchanged.
            if (t < 0)
            {
                return linePointA;
            }
            if (t > 1)
            {
                return linePointB;
            }

            // Altitude, distance and time take the same fraction t, as floats for Mathf.Lerp.
            var tF = (float)t;
            
            return new GpsDataPoint()
            {
                Latitude = linePointA.Latitude + t * dx,
                Longitude = linePointA.Longitude + t * dy,
                Altitude = Mathf.Lerp(linePointA.Altitude, linePointB.Altitude, tF),
                RelativeDistance = Mathf.Lerp(linePointA.RelativeDistance, linePointB.RelativeDistance, tF),
                RelativeTime = Mathf.Lerp(linePointA.RelativeTime, linePointB.RelativeTime, tF)
            };
        }

        /// <summary>
        /// Cumulative distance adds GpsPoint.DistanceTo from the previous point to the previous
        /// running total. Time is seconds since the first point's Time. An empty list yields an
        /// empty array, because points[0] is only read inside the loop.
        /// </summary>
        public static GpsDataPoint[] PointsToDataPoints(List<GpsPoint> points)
        {
            var resultList = new List<GpsDataPoint>();
            GpsPoint lastPoint = null;
            foreach (var point in points)
            {
                resultList.Add(new GpsDataPoint
                {
                    Latitude = point.Latitude,
                    Longitude = point.Longitude,
                    Altitude = (float) point.Elevation,
                    RelativeDistance = lastPoint != null ? resultList[resultList.Count - 1].RelativeDistance + (float) point.DistanceTo(lastPoint) : 0,
                    RelativeTime = (float)(point.Time - points[0].Time).TotalSeconds
                });
                lastPoint = point;
            }

            return resultList.ToArray();
        }

        /// <summary>
        /// Upsamples to newCount evenly spaced distances from 0 to the last RelativeDistance, so
        /// newCount must exceed the input length. For input distances 0,10,30 and newCount 4, step
        /// is 10. Target 0 copies input[0]; 10 interpolates on 0–10 at t=1; 20 advances to the
        /// 10–30 segment at t=0.5; 30 uses t=1 there.
        /// </summary>
        public static GpsDataPoint[] ResampleGpsPoints(GpsDataPoint[] input, int newCount)
        {
            if (input == null || input.Length < 2 || newCount <= input.Length)
                throw new ArgumentException("Invalid input data or newCount too small.");

            var result = new GpsDataPoint[newCount];
            var totalDistance = input[input.Length - 1].RelativeDistance;
            float step = totalDistance / (newCount - 1);

            int inputIndex = 0;
            for (int i = 0; i < newCount; i++)
            {
                float targetDistance = i * step;

                // An exact copy only happens when the current input point itself matches, because
                // inputIndex is advanced only in the else branch.
                if (inputIndex < input.Length && Mathf.Approximately(input[inputIndex].RelativeDistance, targetDistance))
                {
                    result[i] = input[inputIndex];
                }
                else
                {
                    // inputIndex never passes Length-2, so input[inputIndex + 1] always exists.
                    while (inputIndex < input.Length - 2 && input[inputIndex + 1].RelativeDistance < targetDistance)
                    {
                        inputIndex++;
                    }

                    var a = input[inputIndex];
                    var b = input[inputIndex + 1];

                    float t = (targetDistance - a.RelativeDistance) / (b.RelativeDistance - a.RelativeDistance);

                    result[i] = new GpsDataPoint
                    {
                        Latitude = Lerp(a.Latitude, b.Latitude, t),
                        Longitude = Lerp(a.Longitude, b.Longitude, t),
                        Altitude = Mathf.Lerp(a.Altitude, b.Altitude, t),
                        RelativeTime = Mathf.Lerp(a.RelativeTime, b.RelativeTime, t),
                        RelativeDistance = targetDistance
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Centered moving average over only those altitudes above altitudeThreshold. Points at or
        /// below it stay unchanged and are left out of other points' windows. The half-width is
        /// windowSize/2 in integer division, so windows 4 and 5 both span 5 values, and windows are
        /// cut short at the ends. For altitudes 100,0,110,120 with threshold 0 and window 3, the
        /// result is 105,0,110,115.
        /// </summary>
        public static List<SimplifiedGpsDataPoint> ApplySmaToAltitude(
            List<SimplifiedGpsDataPoint> points,
            int windowSize,
            float altitudeThreshold)
        {
            if (windowSize < 1)
                throw new ArgumentException("Window size must be at least 1.");

            // A copy of the list, so the caller's list keeps its entries while smoothed points
            // replace entries in the copy.
            var smoothedPoints = new List<SimplifiedGpsDataPoint>(points);

            List<float> altitudes = new();
            foreach (var point in points)
            {
                if(point.Altitude > altitudeThreshold)
                    altitudes.Add(point.Altitude);
            }
            
            // k counts the above-threshold points seen so far and so indexes into altitudes.
            for (int i = 0, k = -1; i < points.Count; i++)
            {
                if(points[i].Altitude <= altitudeThreshold)
                    continue;
                k++;
                var start = Math.Max(0, k - windowSize / 2);
                var end = Math.Min(altitudes.Count - 1, k + windowSize / 2);

                float sum = 0;
                var count = 0;
                for (var j = start; j <= end; j++)
                {
                    sum += altitudes[j];
                    count++;
                }

                smoothedPoints[i] = new SimplifiedGpsDataPoint
                {
                    Distance = points[i].Distance,
                    Altitude = count > 0 ? sum / count : points[i].Altitude,
                    Visible = points[i].Visible
                };
            }

            return smoothedPoints;
        }
        
        /// <summary>
        /// Bearings are per segment from point i to i+1, and the last point repeats the previous
        /// bearing. Smoothing applies an exponential moving average to cos and sin rather than to
        /// degrees, so bearings of 350 and 10 with alpha 0.5 average to 0 rather than 180. Null or
        /// empty input gives empty arrays, and a single point gives 0.
        /// </summary>
        public static void ComputeBearingsAndSmooth(
            GpsDataPoint[] points,
            int emaWindow,
            out float[] bearings,
            out float[] smoothBearings)
        {
            int count = (points != null) ? points.Length : 0;
            bearings = new float[count];
            smoothBearings = new float[count];

            if (points == null || count == 0)
            {
                return;
            }
            if (count == 1)
            {
                bearings[0] = 0f;
                smoothBearings[0] = 0f;
                return;
            }

            // alpha = 2/(N+1), so window 3 gives 0.5. Clamping the window to at least 1 caps alpha
            // at 1, which means no smoothing.
            if (emaWindow < 1) emaWindow = 1;

            float alpha = Mathf.Clamp01(2f / (emaWindow + 1));
            
            for (int i = 0; i < count - 1; i++)
            {
                var a = points[i];
                var b = points[i + 1];
                double rawBearing = GeoMath.BearingTo(a.Latitude, a.Longitude, b.Latitude, b.Longitude);
                rawBearing = GeoMath.ToBearing360(rawBearing);
                bearings[i] = (float)rawBearing;
            }

            bearings[count - 1] = bearings[count - 2];

            // The average is seeded with the first bearing, so smoothBearings[0] matches it after
            // the same Atan2 round trip applied to the later values.
            double cosSum = Math.Cos(bearings[0] * Math.PI / 180.0);
            double sinSum = Math.Sin(bearings[0] * Math.PI / 180.0);

            smoothBearings[0] = (float)GeoMath.ToBearing360((float)(Math.Atan2(sinSum, cosSum) * (180.0 / Math.PI)));
            
            for (int i = 1; i < count; i++)
            {
                double currRad = bearings[i] * Math.PI / 180.0;
                double cosVal = Math.Cos(currRad);
                double sinVal = Math.Sin(currRad);

                cosSum = alpha * cosVal + (1.0 - alpha) * cosSum;
                sinSum = alpha * sinVal + (1.0 - alpha) * sinSum;

                float smoothBearing = (float)(Math.Atan2(sinSum, cosSum) * (180.0 / Math.PI));
                smoothBearings[i] = (float)GeoMath.ToBearing360((double)smoothBearing);
            }
        }

        /// <summary>
        /// Writes a GPX 1.1 track with one segment, and each trkpt carries only lat and lon.
        /// File.Create replaces any existing file. The UTF-8 encoding omits a byte-order mark. "R"
        /// writes coordinates in round-trip form.
        /// </summary>
        public static void SaveToGpx(string filePath, GpsDataPoint[] points, string trackName = "Route", string creator = "whatever")
        {
            if (points == null || points.Length == 0)
                throw new ArgumentException("No points provided.", nameof(points));

            XmlWriterSettings settings = new()
            {
                Indent = true,
                Encoding = new UTF8Encoding(false),
                NewLineHandling = NewLineHandling.Entitize
            };

            using (var fs = File.Create(filePath))
            using (var writer = XmlWriter.Create(fs, settings))
            {
                writer.WriteStartDocument();

                writer.WriteStartElement("gpx", "http://www.topografix.com/GPX/1/1");
                writer.WriteAttributeString("version", "1.1");
                writer.WriteAttributeString("creator", creator);

                writer.WriteStartElement("trk");
                writer.WriteElementString("name", trackName);

                writer.WriteStartElement("trkseg");
                for (int i = 0; i < points.Length; i++)
                {
                    var p = points[i];
                    // Points outside ±90 latitude or ±180 longitude are skipped without notice, so
                    // the segment can end up empty.
                    if (p.Latitude < -90 || p.Latitude > 90) continue;
                    if (p.Longitude < -180 || p.Longitude > 180) continue;
                    
                    writer.WriteStartElement("trkpt");
                    writer.WriteAttributeString("lat", p.Latitude.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("lon", p.Longitude.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                }
                // Closes trkseg, then trk, then gpx, mirroring the start calls. The using blocks
                // dispose the writer before the stream, which flushes the output.
                writer.WriteEndElement();

                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Double interpolation with t clamped to 0..1 like Mathf.Lerp, keeping coordinate
        /// precision that float would lose.
        /// </summary>
        private static double Lerp(double a, double b, float t) => a + (b - a) * Mathf.Clamp01(t);
    }
}
