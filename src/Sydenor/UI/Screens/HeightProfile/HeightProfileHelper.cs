/*
 * Answers distance-based queries on a list of altitude samples that is assumed to be sorted by
 * ascending Distance. Interpolation, nearest-point lookup and uniform resampling each treat a
 * query outside the first and last sample as that end sample. The constructor copies the caller's
 * collection, so later changes to that collection do not reach this list. Range queries return the
 * samples themselves, their indices, or a thinned subset capped at a maximum count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.Model;
using SydenorLib.Maths;

namespace Sydenor.UI.Screens.HeightProfile
{
    public class HeightProfileHelper
    {
        public List<SimplifiedGpsDataPoint> ProfilePointData { get; private set; }
        /// <summary>
        /// Both throw InvalidOperationException when the list is empty, and both scan the whole
        /// list on every access.
        /// </summary>
        public float MinAltitude => ProfilePointData.Min(x => x.Altitude);
        public float MaxAltitude => ProfilePointData.Max(x => x.Altitude);
        public bool Removable { get; }

        public HeightProfileHelper(IReadOnlyList<SimplifiedGpsDataPoint> points, bool removable = false)
        {
            Removable = removable;
            ProfilePointData = points.ToList();
        }

        public SimplifiedGpsDataPoint GetInterpolatedPoint(float distance)
        {
            // Outside the covered range, the end altitude is held and the requested distance is
            // kept. With samples at 0 and 500, asking for 600 yields the altitude of the 500
            // sample at distance 600.
            if (distance <= ProfilePointData.First().Distance)
            {
                return new SimplifiedGpsDataPoint { Altitude = ProfilePointData.First().Altitude, Distance = distance };
            }
            if (distance >= ProfilePointData.Last().Distance)
            {
                return new SimplifiedGpsDataPoint { Altitude = ProfilePointData.Last().Altitude, Distance = distance };
            }

            // upper is the first sample at or beyond the distance and lower is the last at or
            // before it. With ascending distances they bracket the query, and the end checks above
            // guarantee that both exist.
            var upper = ProfilePointData.FirstOrDefault(x => x.Distance >= distance);
            var lower = ProfilePointData.LastOrDefault(x => x.Distance <= distance);
            var altitude = VTMath.Lerp(lower.Distance, lower.Altitude, upper.Distance, upper.Altitude, distance);
            return new SimplifiedGpsDataPoint { Altitude = altitude, Distance = distance };
        }

        public (SimplifiedGpsDataPoint point, int index) GetNearestPoint(float distance)
        {
            if (distance <= ProfilePointData.First().Distance)
            {
                return (ProfilePointData.First(), 0);
            }
            if (distance >= ProfilePointData.Last().Distance)
            {
                return (ProfilePointData.Last(), ProfilePointData.Count - 1);
            }

            // Each sample is paired with its index so that the index can be returned along with
            // it.
            var upper = ProfilePointData.Select((x, i) => (x, i)).FirstOrDefault(x => x.x.Distance >= distance);
            var lower = ProfilePointData.Select((x, i) => (x, i)).LastOrDefault(x => x.x.Distance <= distance);

            // Ties go to the upper sample: with neighbours at 100 and 200, a query of 150 returns
            // the one at 200, while 149 returns the one at 100.
            return distance - lower.x.Distance < upper.x.Distance - distance ? lower : upper;
        }

        public int[] GetPointIndices(float from, float to)
        {
            // Both bounds are inclusive.
            return ProfilePointData.Select((x, i) => (x, i)).Where(x => x.x.Distance >= from && x.x.Distance <= to).Select(x => x.i).ToArray();
        }

        public List<SimplifiedGpsDataPoint> GetPoints(float distanceFrom, float distanceTo)
        {
            return ProfilePointData.Where(x => x.Distance >= distanceFrom && x.Distance <= distanceTo).ToList();
        }

        public List<SimplifiedGpsDataPoint> GetPoints(float distanceFrom, float distanceTo, int maxPoints)
        {
            var points = ProfilePointData.Where(x => x.Distance >= distanceFrom && x.Distance <= distanceTo).ToList();
            var reductionFactor = 2;
            while (points.Count > maxPoints)
            {
                // Each pass keeps every reductionFactor-th sample, counted by index in the whole
                // list rather than within the range, and halves density again until the count
                // fits. For example, 1000 samples in range with maxPoints 300 give about 500 at
                // factor 2, then about 250 at factor 4.
                points = ProfilePointData.Where((x, i) => i % reductionFactor == 0 && x.Distance >= distanceFrom && x.Distance <= distanceTo).ToList();
                reductionFactor *= 2;
            }
            return points;
        }

        public List<SimplifiedGpsDataPoint> GetUniformPoints(float from, float to, int count)
        {
            var result = new List<SimplifiedGpsDataPoint>();
            // A span shorter than one distance unit, or a count below one, yields an empty list.
            if (to - from < 1f || count < 1)
            {
                return result;
            }

            var distance = from;
            // The samples include both ends: from 0 to 100 with count 5 gives a step of 25 and
            // distances 0, 25, 50, 75 and 100. With count 1 the step divides by zero, but the loop
            // stops after the single sample at from.
            var stepSize = (to - from) / (count - 1);

            //Search lower distance bound
            var i = 0;
            for (var index = 0; index < count; distance += stepSize, index++)
            {
                // i only moves forward, which holds because sample distances rise. It stops at the
                // last sample whose successor is not before the current distance, so samples i and
                // i+1 bracket that distance.
                while (i + 1 < ProfilePointData.Count && distance > ProfilePointData[i + 1].Distance)
                {
                    i++;
                }

                // Distances before the first sample take its altitude and are marked not visible.
                if (distance < ProfilePointData[i].Distance)
                {
                    result.Add(new SimplifiedGpsDataPoint { Altitude = ProfilePointData[i].Altitude, Distance = distance, Visible = false });
                }
                else
                {
                    if (i + 1 < ProfilePointData.Count)
                    {
                        // An interpolated sample is visible only when both neighbouring samples
                        // are visible.
                        result.Add(new SimplifiedGpsDataPoint { Altitude = VTMath.Lerp(ProfilePointData[i].Distance, ProfilePointData[i].Altitude, ProfilePointData[i + 1].Distance, ProfilePointData[i + 1].Altitude, distance), Distance = distance, Visible = ProfilePointData[i].Visible && ProfilePointData[i + 1].Visible});
                    }
                    else
                    {
                        // Past the last sample, the last altitude is held and the point is marked
                        // not visible.
                        result.Add(new SimplifiedGpsDataPoint { Altitude = ProfilePointData[i].Altitude, Distance = distance, Visible = false });
                    }
                }
            }
            return result;
        }
    }
}
