/*
 * Transfers altitudes from an imported GPS track onto the distance stations of an original track,
 * producing one height sample per original point. HeightProfileMapping walks the original points
 * in order and matches each to its nearest imported point. It flags stretches where the match is
 * too far away or runs backwards along the import. Flagged stretches are re-aligned with
 * SyncImportedGps and resampled with ResampleHeightProfile, and any gap still left is filled by
 * linear interpolation. TrivialMapping skips all matching and resamples purely by relative
 * distance.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Unity.VisualScripting;
using UnityEngine;
using Sydenor.Backend.AR.Model;
using System.Net.Http;
using static UnityEngine.UI.GridLayoutGroup;

namespace Utils.GpsData
{
    public static class GpsSyncUtils
    {
        /// <summary>
        /// Statistics filled in by HeightProfileMapping and returned through its out parameter.
        /// </summary>
        public struct ProfileMappingAnalytics
        {
            public float AveragePointDivergence;
            public float MaxPointDivergence;
            /// <summary>
            /// Number of flagged stretches that were successfully re-matched and patched.
            /// </summary>
            public int DistanceDivergencePatches;
            /// <summary>
            /// Number of times a gap in the result had to be filled by linear interpolation.
            /// </summary>
            public int InterpolationPatches;
            /// <summary>
            /// Number of original points that were flagged, either as too far from the import or as
            /// a backward match.
            /// </summary>
            public int DistanceThresholdExceeded;
            public int SourcePoints;
            public int ResultPoints;
            public float DistanceThreshold;
        }
        /// <summary>
        /// Returns a list aligned index-for-index with originalPoints, so finalPoints[j] always
        /// holds the height for originalPoints[j]. Original points before the import's start get
        /// outsideOfDataMask as altitude, and points after the loop stay unmatched. Returns null
        /// when the tracks cannot be aligned.
        /// </summary>
        public static List<SimplifiedGpsDataPoint> HeightProfileMapping(GpsDataPoint[] importPoints, GpsDataPoint[] originalPoints, out ProfileMappingAnalytics analytics, float outsideOfDataMask)
        {
            // Maximum nearest-point distance that still counts as a valid match.
            const float distanceThreshold = 35f;

            analytics = new ProfileMappingAnalytics
            {
                SourcePoints = importPoints.Length,
                DistanceThreshold = distanceThreshold
            };

            // Resample import so it has at least about twice
            // the resolution of the original profile
            importPoints = GpsUtils.ResampleGpsPoints(importPoints,
                importPoints.Length * Mathf.CeilToInt((float)originalPoints.Length / importPoints.Length) * 2);

            // Bail out if resampling produced no import points to match against.
            if (importPoints.Length == 0)
            {
                Debug.LogWarning($"Path doesn't match. Code 3.");
                return null;
            }

            // Original indices of the current flagged stretch, still awaiting re-matching.
            List<int> discrepancyIndices = new();
            List<SimplifiedGpsDataPoint> finalPoints = new();

            int prevIndex = -1;
            float totalOffset = 0f;

            // Match distances of flagged points; they are added to totalOffset once the stretch
            // ends.
            List<float> indexedDistances = new();
            // Matched import index for each original point from startIndex on, so the match for
            // original j is indices[j - startIndex].
            List<int> indices = new();

            // Locates where the import begins on the original track. Index 0 or a distance over
            // 100 means the import starts at or before the original's first point.
            int startIndex = GpsUtils.FindNearestPointIndex(originalPoints, importPoints[0], out var distance);
            if (startIndex == 0 || distance > 100f)
            {
                startIndex = 0;
                //if startPoint is very far or not found in imported data -> remove part of imported data 
                int prependIndex = GpsUtils.FindNearestPointIndex(importPoints, originalPoints[0], out var reverseDistance);
                // Neither start lies near the other track, so the tracks are treated as unrelated.
                if (reverseDistance > 100f)
                {
                    Debug.LogWarning($"Path doesn't match. Code 1.");
                    return null;
                }
                else if (prependIndex > 0)
                {
                    // Drops import points that lie before the original's first point.
                    importPoints = importPoints.Skip(prependIndex).ToArray();
                }
                if (importPoints.Length == 0)
                {
                    Debug.LogWarning($"Path doesn't match. Code 2.");
                    return null;
                }
            }
            if (startIndex > 0)
            {
                // Pads the stretch before the import begins so that the list stays index-aligned
                // with originalPoints.
                finalPoints = originalPoints.Take(startIndex).Select(p => new SimplifiedGpsDataPoint { Altitude = outsideOfDataMask, Distance = p.RelativeDistance }).ToList();
            }

            bool wasBackward = false;
            // Counts consecutive original points whose match did not advance along the import.
            // These points are undone once a backward move is detected.
            int accumulatedIndicesCount = 0;
            for (int i = startIndex; i < originalPoints.Length; i++)
            {
                var p = originalPoints[i];

                int imported = GpsUtils.FindNearestPointIndex(importPoints, p, out var minDistance);
                indices.Add(imported);

                // A match counts as backward if it steps back, or if it stays on the same import
                // index while already in a backward run.
                bool isBackwardsMovement = imported < prevIndex || (wasBackward && !(imported > prevIndex));
                if (imported <= prevIndex)
                {
                    accumulatedIndicesCount++;
                }

                // Check if distance exceeds threshold
                if (minDistance > distanceThreshold || isBackwardsMovement)
                {
                    if (isBackwardsMovement)
                    {
                        if (!wasBackward)
                        {
                            // On entering a backward run, the preceding non-advancing points are
                            // also flagged and their entries removed from finalPoints. Example: i
                            // = 10 with a count of 2 marks 8 and 9 and removes the last two
                            // results.
                            for (int k = 0; k < accumulatedIndicesCount; k++)
                            {
                                discrepancyIndices.Add(i - accumulatedIndicesCount + k);
                                finalPoints.RemoveAt(finalPoints.Count - 1);
                            }
                        }
                        wasBackward = true;
                    }
                    else
                        wasBackward = false;

                    analytics.DistanceThresholdExceeded++;
                    discrepancyIndices.Add(i);   // Mark this index as discrepancy
                    indexedDistances.Add(minDistance);   // Record the distance
                    prevIndex = imported;
                    accumulatedIndicesCount = 0;
                    // Flagged points get no entry now, so finalPoints.Count falls behind i until
                    // the stretch is patched or interpolated.
                    continue; // Skip processing until a valid match is found
                }

                // A repeat of the same import index keeps the count running, because it may turn
                // out to be the start of a backward run.
                if (imported != prevIndex)
                {
                    accumulatedIndicesCount = 0;
                }

                prevIndex = imported;
                wasBackward = false;

                // Handle distance divergence patch
                if (indexedDistances.Count > 0)
                {
                    // Folds the skipped points' distances into the average divergence.
                    totalOffset += indexedDistances.Sum();
                    float maxDivergence = indexedDistances.Max();
                    if (minDistance > maxDivergence)
                        analytics.MaxPointDivergence = maxDivergence;
                    indexedDistances.Clear();
                }

                // Update total offset and track max divergence
                totalOffset += minDistance;
                if (minDistance > analytics.MaxPointDivergence)
                    analytics.MaxPointDivergence = minDistance;

                // Handle discrepancy resolution
                if (discrepancyIndices.Count > 0)
                {
                    // Expand the range symmetrically if possible
                    if (discrepancyIndices[0] > startIndex)
                        discrepancyIndices.Insert(0, discrepancyIndices[0] - 1);

                    // Widens the flagged range by one valid point on each side, so the re-match is
                    // anchored at known-good original points.
                    if (discrepancyIndices[^1] < originalPoints.Length - 1)
                        discrepancyIndices.Add(discrepancyIndices[^1] + 1);

                    // Generate a new segment to re-match
                    var segmentToReMatch = importPoints.Skip(indices[discrepancyIndices[0] - startIndex]).ToArray();

                    // Takes the import from the match of the first range point onward; re-matching
                    // needs at least two points.
                    if (segmentToReMatch.Length > 1)
                    {
                        // The wider 100 tolerance applies here because the segment's ends are
                        // already anchored to valid matches.
                        var reMatched = SyncImportedGps(segmentToReMatch, discrepancyIndices.Select(j => originalPoints[j]).ToArray(), 100f);

                        if (reMatched == null)
                        {
                            Debug.LogWarning($"Path doesn't match. Code 3.");
                            return null;
                        }

                        // Re-matching returns an empty array when the segment's end coincides with
                        // its first point, and no patch is made in that case.
                        if (reMatched.Length > 1)
                        {
                            var profile = ResampleHeightProfile(reMatched.Select(p => new SimplifiedGpsDataPoint
                            {
                                Altitude = p.Altitude,
                                Distance = p.RelativeDistance,
                                Visible = true
                            }).ToArray(), discrepancyIndices.Select(j => originalPoints[j].RelativeDistance).ToArray());

                            // Only indices from finalPoints.Count up to i-1 are missing. Others
                            // are skipped so that the alignment holds, and the current point is
                            // appended further down.
                            int firstMissing = finalPoints.Count;
                            for (int j = 0; j < profile.Count; j++)
                            {
                                if (discrepancyIndices[j] < firstMissing || discrepancyIndices[j] >= i)
                                    continue;
                                var patched = profile[j];
                                // ResampleHeightProfile shifts distances to start at zero, so the
                                // original distance is restored here.
                                patched.Distance = originalPoints[discrepancyIndices[j]].RelativeDistance;
                                finalPoints.Add(patched);
                            }
                            analytics.DistanceDivergencePatches++;
                        }
                    }
                    discrepancyIndices.Clear();
                }

                // Interpolation patch if final points are missing
                var importNearestPoint = GpsUtils.FindNearestPointInterpolated(importPoints, p, imported).Item1;

                // A gap remains whenever a flagged stretch could not be patched.
                if (finalPoints.Count < i)
                {
                    analytics.InterpolationPatches++;
                    int finalPointsCount = finalPoints.Count;
                    for (int k = 0; k < i - finalPointsCount; k++)
                    {
                        // Spreads the missing points evenly between the last known altitude and
                        // the current one. With a gap of 3, t is 0.25, 0.5 and 0.75.
                        float t = (k + 1) / (float)(i - finalPointsCount + 1);
                        finalPoints.Add(new SimplifiedGpsDataPoint
                        {
                            Altitude = Mathf.Lerp(finalPoints.Count > 0 ? finalPoints[^1].Altitude : importNearestPoint.Altitude, importNearestPoint.Altitude, t),
                            Distance = originalPoints[finalPointsCount + k].RelativeDistance,
                            Visible = true
                        });
                    }
                }

                finalPoints.Add(new SimplifiedGpsDataPoint
                {
                    Altitude = importNearestPoint.Altitude,
                    Distance = p.RelativeDistance,
                    Visible = true
                });
            }
            if (finalPoints.Count < originalPoints.Length)
            {
                // Original points past the last valid match get a fixed altitude of -10000.
                finalPoints.AddRange(originalPoints.Skip(finalPoints.Count).Select(p => new SimplifiedGpsDataPoint { Altitude = -10000f, Distance = p.RelativeDistance }).ToList());
            }
            analytics.ResultPoints = finalPoints.Count;
            // Divides by every original point, including those padded before startIndex.
            analytics.AveragePointDivergence = totalOffset / originalPoints.Length;
            return finalPoints;
        }
        /// <summary>
        /// Trims and shifts an import segment so that its start and end line up with the first and
        /// last of originalPoints. Returns null if either end lies more than tolerance away.
        /// </summary>
        static GpsDataPoint[] SyncImportedGps(GpsDataPoint[] importPoints, GpsDataPoint[] originalPoints, float tolerance = 15f)
        {
            if (originalPoints.Length < 2)
            {
                throw new ArgumentException("Original points array must have at least 2 items.");
            }

            GpsDataPoint start = originalPoints[0];
            GpsDataPoint end = originalPoints[originalPoints.Length - 1];

            // === Sync import START point with original ===
            var startNearestImported = GpsUtils.FindNearestPointInterpolated(importPoints, start, -1);

            // Uses the interpolated point on the import nearest to the original start. Trimming
            // happens only if that point lies after the import's first point.
            if (startNearestImported.nearest.RelativeDistance > 0f &&
                startNearestImported.distance <= tolerance)
            {
                // If it's close enough, trim previous points and prepend
                importPoints = importPoints
                               .Where(gps => gps.RelativeDistance > startNearestImported.nearest.RelativeDistance)
                               .ToArray();

                importPoints = importPoints.Prepend(startNearestImported.nearest).ToArray();

                // Adjust all relative distances so start begins at 0
                for (int i = 0; i < importPoints.Length; i++)
                {
                    // Re-bases distances so the synced start sits at distance zero.
                    importPoints[i].RelativeDistance -= startNearestImported.nearest.RelativeDistance;
                }
            }
            else
            {
                // Shift relative distances to the matching point of the original
                var originalMatchInImported = GpsUtils.FindNearestPointInterpolated(originalPoints, importPoints[0], -1);
                // The import starts after the original's first point, so its distances are offset
                // by where its first point falls on the original.
                if (originalMatchInImported.distance > tolerance)
                {
                    return null;
                }
                if (originalMatchInImported.nearest.RelativeDistance > 0f)
                {
                    for (int i = 0; i < importPoints.Length; i++)
                    {
                        importPoints[i].RelativeDistance += originalMatchInImported.nearest.RelativeDistance;
                    }
                }
            }

            // === Sync import END point with original ===
            int endIndex = GpsUtils.FindNearestPointIndex(importPoints, end, out var endDist);

            // The original end matches the import's first point, so there is nothing left to sync.
            if (endIndex == 0) // if imported[0] == end — trivial case
            {
                return Array.Empty<GpsDataPoint>();
            }

            // Trims only if the end match lies before the import's last point and within
            // tolerance.
            if (endIndex < importPoints.Length - 1 &&
                endDist <= tolerance)
            {
                var endNearestImported = GpsUtils.FindNearestPointInterpolated(importPoints, end, -1);

                // Trim points beyond the matched point
                importPoints = importPoints
                               .Where(gps => gps.RelativeDistance < endNearestImported.nearest.RelativeDistance)
                               .ToArray();

                // Closes the segment with the exact interpolated end point.
                importPoints = importPoints.Append(endNearestImported.nearest).ToArray();

                if (importPoints[0].RelativeDistance == 0)
                {
                    // When the start was re-based to zero, the segment is rescaled to the length
                    // of the original range.
                    importPoints = GpsUtils.RescaleTrajectory(importPoints, originalPoints[originalPoints.Length - 1].RelativeDistance - originalPoints[0].RelativeDistance);
                }
            }
            else
            {
                // Otherwise, the import's last point must lie on the original within tolerance.
                var originalMatchInImported = GpsUtils.FindNearestPointInterpolated(originalPoints, importPoints[^1], -1);
                if (originalMatchInImported.distance > tolerance)
                {
                    return null;
                }
            }

            return importPoints; // synced
        }
        /// <summary>
        /// Linearly interpolates source altitudes at each requested distance, assuming both
        /// distance sequences ascend. It shifts both input arrays in place so that each begins at
        /// zero. Example: source at 0, 10, 20 with altitudes 100, 110, 130; d = 15 lands in the
        /// segment 10 to 20 with a factor of 0.5, giving 120.
        /// </summary>
        public static List<SimplifiedGpsDataPoint> ResampleHeightProfile(SimplifiedGpsDataPoint[] source, float[] relativeDistances)
        {
            float firstValue = source[0].Distance;
            for (int i = 0; i < source.Length; i++)
            {
                source[i].Distance -= firstValue;
            }

            firstValue = relativeDistances[0];
            for (int i = 0; i < relativeDistances.Length; i++)
            {
                relativeDistances[i] -= firstValue;
            }

            var result = new List<SimplifiedGpsDataPoint>();

            int i1 = 0;
            foreach (float d in relativeDistances)
            {
                // The segment index only moves forward, so the whole pass is linear in the two
                // lengths.
                while (i1 < source.Length - 1 && source[i1 + 1].Distance < d)
                {
                    i1++;
                }

                // Distances beyond the last source point take the last altitude instead of
                // extrapolating.
                if (i1 >= source.Length - 1)
                {
                    result.Add(new SimplifiedGpsDataPoint { Distance = d, Altitude = source[^1].Altitude });
                    continue;
                }

                var p1 = source[i1];
                var p2 = source[i1 + 1];

                float interpFactor = (d - p1.Distance) / (p2.Distance - p1.Distance);

                float interpolatedAltitude = Mathf.Lerp(p1.Altitude, p2.Altitude, interpFactor);

                result.Add(new SimplifiedGpsDataPoint { Distance = d, Altitude = interpolatedAltitude });
            }

            return result;
        }
        /// <summary>
        /// Resamples the import's altitudes directly onto the original distances, with no spatial
        /// matching or trimming.
        /// </summary>
        public static List<SimplifiedGpsDataPoint> TrivialMapping(GpsDataPoint[] importPoints, GpsDataPoint[] originalPoints)
        {
            return ResampleHeightProfile(importPoints.Select(p => new SimplifiedGpsDataPoint { Altitude = p.Altitude, Distance = p.RelativeDistance, Visible = true }).ToArray(),
                                         originalPoints.Select(j => j.RelativeDistance).ToArray());
        }
    }
}
