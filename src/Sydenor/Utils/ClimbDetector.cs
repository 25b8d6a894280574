/*
 * Finds climbs in a route profile given as parallel lists of distances and altitudes. DetectClimbs
 * builds a trimmed LinearSpline that starts 100 m after the start distance, then
 * FindPotentialClimbs scans it segment by segment with IsClimbTerminating and
 * CreateAndValidateClimb. MergeClimbs then joins neighbouring climbs, and FilterClimbs keeps only
 * those with a category. Each Climb owns its own spline and caches its metrics, which are
 * recomputed only when it is built or merged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using SydenorLib.Logging;
using SydenorLib.Maths.Spline;

namespace Sydenor.Utils
{
    public static class ClimbDetector
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        
        // Constants
        private const double MinimumDistanceFromStartMeters = 100;
        /// <summary>
        /// Grade that a segment must reach to count as climbing. It is also the minimum average
        /// grade for a valid climb, for a category, and for two climbs to be merged.
        /// </summary>
        private const double ClimbThresholdGradePercent = 3; // Percent
        
        // Величина категории HC, выше которой считается
        private const double HcThreshold = 80000;
        
        // Значения ниже считаются категориями 1, 2, 3, 4, 5
        private const double Cat1Threshold = 64000;
        private const double Cat2Threshold = 32000;
        private const double Cat3Threshold = 16000;
        /// <summary>
        /// Score is distance in metres times average grade in percent. For example, 2000 m at 5%
        /// scores 10000, which reaches this threshold but not 16000, so the climb is category 4.
        /// </summary>
        private const double Cat4Threshold = 8000;
        
        // Минимальная величина категории климба - климб с меньшей категорией
        // отфильтровывается
        private const double Cat5Threshold = 3200;
        
        // Минимальные величины для климбов
        private const double MinClimbLengthMeters = 500;
        /// <summary>
        /// CreateAndValidateClimb requires both of these, together with a 3% average grade.
        /// </summary>
        private const double MinClimbElevationGainMeters = 35;
        
        // Метрики для конца климба
        private const double EndClimbGradientPercent = ClimbThresholdGradePercent;
        /// <summary>
        /// If the last held shallow point is more than this far past the last climbing point, and
        /// no held pair is steep, the climb ends.
        /// </summary>
        private const double EndClimbDistanceMeters = 300;
        /// <summary>
        /// A drop of more than this below the climb's highest point ends the climb unless the
        /// profile recovers.
        /// </summary>
        private const double EndClimbVerticalLossMeters = 20;
        /// <summary>
        /// Look-ahead window past the last held point in which a sample must regain the climb's
        /// maximum height for the climb to continue.
        /// </summary>
        private const double EndClimbRecoveryDistanceMeters = 250;
        
        // Метрики для определения конца того климба, в состав которого входит участок круто вниз вдоль большого расстояния
        private const double MidClimbMaxDescentGradientPercent = -ClimbThresholdGradePercent;
        private const double MidClimbMaxDescentLengthMeters = 250;
        private const double MidClimbMaxDescentElevationLossMeters = 20;
        
        // Метрики для определения того что два климба можно срастить
        private const double MergeClimbsMaxDistanceMeters = 250;
        private const double MergeClimbsMinAvgGradientPercent = ClimbThresholdGradePercent;
        /// <summary>
        /// This is a fraction of the combined span, not a percentage. For climbs at 0–1000 m and
        /// 1100–2000 m, the gap is 100 and the span is 2000, so the limit is 200 and they may
        /// merge.
        /// </summary>
        private const double MergeClimbsMaxGapPercent = 0.1;
        
        // Метрики для проверки кат 5. Если хоть одна меньше - климб
        // считается равнинным участком
        private const double IgnoreCat5LengthMeters = 800;
        /// <summary>
        /// FilterClimbs drops category-5 climbs that are shorter than 800 m or average below 4%.
        /// </summary>
        private const double IgnoreCat5GradientPercent = 4;
        
        /// <summary>
        /// Caches metrics derived from its spline. Points exposes that spline, so any change made
        /// to it from outside leaves the cached values stale until Merge runs.
        /// </summary>
        public class Climb
        {
            private readonly LinearSpline points;
            private double elevationGainMeters;
            private double distanceMeters;
            private double averageGradePercent;
            private string category;
            private double score;
            
            public Climb(LinearSpline points)
            {
                this.points = points;
                RecalculateMetrics();
            }
            
            public LinearSpline Points => points;
            public double ElevationGainMeters => elevationGainMeters;
            public double DistanceMeters => distanceMeters;
            public double AverageGradePercent => averageGradePercent;
            public string Category => category;
            public double Score => score;

            public double StartDistance => HasPoints ? points.FirstX : 0;
            public double EndDistance => HasPoints ? points.LastX : 0;

            private bool HasPoints => points != null && points.Count > 0;
            
            private void RecalculateMetrics() {
                if (!HasPoints) {
                    distanceMeters = 0;
                    elevationGainMeters = 0;
                    averageGradePercent = 0;
                    category = null;
                    score = 0;
                    return;
                }
                
                // Length runs from the first to the last x of the spline.
                distanceMeters = EndDistance - StartDistance;
                elevationGainMeters = 0;
                // Gain adds up only the rises. For 100→120→110→130 it gives 40, while the net rise
                // is 30.
                for (var i = 1; i < points.Count; i++) {
                    var elevationChange = points.YAt(i) - points.YAt(i - 1);
                    if (elevationChange > 0) elevationGainMeters += elevationChange;
                }
                var deltaAltitude = points.LastY - points.FirstY;
                
                // Average grade uses the net rise from the first point to the last, not the gain.
                // A zero length gives 0 and so avoids a division by zero.
                averageGradePercent = distanceMeters > 0 ? deltaAltitude / distanceMeters * 100 : 0;
                score = distanceMeters * averageGradePercent;
                category = CalculateCategory();
            }
            
            private string CalculateCategory() {
                // A climb below 3% has no category even if its score is high; a negative grade
                // also gives a negative score.
                if (averageGradePercent < ClimbThresholdGradePercent) return null;
                
                var categoryDefinitions = new[] {
                    (HcThreshold, "HC"),
                    (Cat1Threshold, "1"),
                    (Cat2Threshold, "2"),
                    (Cat3Threshold, "3"),
                    (Cat4Threshold, "4")
                };
                
                // The list is ordered from highest to lowest, so the first threshold that is met
                // decides the category.
                foreach (var (threshold, catName) in categoryDefinitions)
                    if (score >= threshold) return catName;
                
                // A score below 3200 gives null, and FilterClimbs discards it.
                return score >= Cat5Threshold ? "5" : null;
            }
            
            /// <summary>
            /// Appends the other climb's points to this climb's spline in place. MergeClimbs only
            /// passes the climb that follows this one, so the added distances lie after this
            /// climb's end.
            /// </summary>
            public void Merge(Climb nextClimb) {
                points.AddPoints(nextClimb.Points);
                RecalculateMetrics();
            }
        }
        
        /// <summary>
        /// Throws when the two lists differ in length. The steps must run in this order, because
        /// merging and filtering work on the validated climbs.
        /// </summary>
        public static List<Climb> DetectClimbs(
            List<double> distances,
            List<double> altitudes,
            double startDistance,
            double endDistance)
        {
            if (distances.Count != altitudes.Count) {
                throw new ArgumentException("Distances and altitudes lists must have the same length.");
            }
            
            var spline = CreateSpline(distances, altitudes, startDistance, endDistance);
            var climbsOrig = FindPotentialClimbs(spline);
            Log.Info($"Found {climbsOrig.Count} potential climbs.");
            var climbsMerged = MergeClimbs(climbsOrig);
            Log.Info($"Merged into {climbsMerged.Count} climbs.");
            var climbs = FilterClimbs(climbsMerged);
            Log.Info($"Found {climbs.Count} final climbs after filtering.");
            
            return climbs;
        }
        
        /// <summary>
        /// Moves the start forward by 100 m and keeps only samples strictly between start and end.
        /// It then adds boundary points using spline.Y at the two limits. For a route from 0 to
        /// 5000, the window is 100–5000, and samples lying exactly on 100 or 5000 are replaced by
        /// those boundary points.
        /// </summary>
        private static LinearSpline CreateSpline(
            List<double> distances, 
            List<double> altitudes, 
            double startDistance, 
            double endDistance)
        {
            startDistance += MinimumDistanceFromStartMeters;
            var spline = new LinearSpline(distances, altitudes);
            var resultSpline = new LinearSpline();
            var alt0 = spline.Y(startDistance);
            resultSpline.AddPoint(startDistance, alt0);
            for (var i = 0; i < spline.Count; i++) {
                var (distance, altitude) = spline.PointAt(i);
                if (distance > startDistance && distance < endDistance) {
                    resultSpline.AddPoint(distance, altitude);
                }
            }
            var altEnd = spline.Y(endDistance);
            resultSpline.AddPoint(endDistance, altEnd);
            return resultSpline;
        }
        
        private static double GetGradient(LinearSpline spline, int i1, int i2) {
            var dX = spline.XAt(i2) - spline.XAt(i1);
            // Points with the same distance give 0 instead of dividing by zero.
            if (dX == 0) return 0;
            return (spline.YAt(i2) - spline.YAt(i1)) / dX * 100;
        }
        
        private static double GetMax(LinearSpline spline) {
            // An empty spline returns double.MinValue.
            var max = double.MinValue;
            for (var i = 0; i < spline.Count; i++) {
                var y = spline.YAt(i);
                if (y > max) max = y;
            }
            return max;
        }
        
        /// <summary>
        /// A segment of at least 3% opens a climb. While a climb is open, each steep segment adds
        /// its end point; each shallower segment's end point goes to descentPoints instead. A later
        /// steep segment first folds the held points into the climb, so short dips become part of
        /// it. When the climb ends, only climbPoints is validated, so the trailing shallow stretch
        /// is left out.
        /// </summary>
        private static List<Climb> FindPotentialClimbs(LinearSpline spline) {
            var potentialClimbs = new List<Climb>();
            var isClimbing = false;
            var climbPoints = new LinearSpline();
            var descentPoints = new LinearSpline();
            for (var i = 1; i < spline.Count; i++) {
                var index0 = i - 1;
                var index1 = i;
                var gradient = GetGradient(spline, index0, index1);
                
                if (!isClimbing && gradient >= ClimbThresholdGradePercent) {
                    isClimbing = true;
                    // Both end points are added so the climb begins at the foot of its first steep
                    // segment.
                    climbPoints.AddPoints(new [] { spline.PointAt(index0), spline.PointAt(index1) });
                    descentPoints.Clear();
                } else if (isClimbing) {
                    if (gradient >= ClimbThresholdGradePercent) {
                        if (descentPoints.Count > 0) {
                            climbPoints.AddPoints(descentPoints);
                            descentPoints.Clear();
                        }
                        climbPoints.AddPoint(spline.PointAt(index1));
                    } else {
                        descentPoints.AddPoint(spline.PointAt(index1));
                    }
                    
                    // Checked after every step while climbing, including the step that just added
                    // a steep point; in that case descentPoints is empty and the climb continues.
                    if (IsClimbTerminating(spline, climbPoints, descentPoints)) {
                        var potentialClimb = CreateAndValidateClimb(climbPoints);
                        if (potentialClimb != null) {
                            potentialClimbs.Add(potentialClimb);
                        }
                        isClimbing = false;
                        // CreateAndValidateClimb clones the points, which is what lets these
                        // buffers be cleared and reused here.
                        climbPoints.Clear();
                        descentPoints.Clear();
                    }

                }
            }
            // A climb still open when the data runs out is validated as well, so a climb that ends
            // at the finish is not lost.
            if (isClimbing && climbPoints.Count > 0) {
                var potentialClimb = CreateAndValidateClimb(climbPoints);
                if (potentialClimb != null) {
                    potentialClimbs.Add(potentialClimb);
                }
            }
            return potentialClimbs;
        }
        
        private static bool IsClimbTerminating(
            LinearSpline spline,
            LinearSpline climbPoints,
            LinearSpline descentPoints)
        {
            // With no held shallow points, the climb continues.
            if (descentPoints.Count == 0) return false;
            
            if (descentPoints.LastX - climbPoints.LastX > EndClimbDistanceMeters) {
                // Only pairs inside descentPoints are checked. The step from the climb's last
                // point to the first held point is not.
                for (var i = 1; i < descentPoints.Count; i++) {
                    if (GetGradient(descentPoints, i - 1, i) >= ClimbThresholdGradePercent) return false;
                }
                return true;
            } 
            
            // Example: the climb peaks at 520 and the last held point is at 495 with x=3000, a
            // loss of 25. Samples in (3000, 3250] are scanned, and one at 520 or higher keeps the
            // climb going.
            var maxInClimb = GetMax(climbPoints);
            if (maxInClimb - descentPoints.LastY > EndClimbVerticalLossMeters)
            {
                var endX = descentPoints.LastX + EndClimbRecoveryDistanceMeters;
                // This reads ahead in the full spline, past the current scan position. The
                // distance > check skips samples at or before the last held point.
                for (var i = spline.Index(descentPoints.LastX); i < spline.Count; i++) {
                    var distance = spline.XAt(i);
                    if (distance > descentPoints.LastX && distance <= endX && spline.YAt(i) >= maxInClimb) {
                        return false;
                    }
                    if (distance > endX) break;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fewer than two points cannot make a segment and give null. All three minimums must hold.
        /// </summary>
        private static Climb CreateAndValidateClimb(LinearSpline climbPoints) {
            if (climbPoints.Count < 2) return null;
            var climb = new Climb(climbPoints.Clone());
            var lengthOk = climb.DistanceMeters >= MinClimbLengthMeters;
            var elevationOk = climb.ElevationGainMeters >= MinClimbElevationGainMeters;
            var gradientOk = climb.AverageGradePercent >= ClimbThresholdGradePercent;
            if (lengthOk && elevationOk && gradientOk) {
                return climb;
            } else {
                return null;
            }
        }
        
        /// <summary>
        /// Works on a copy of the list, but it holds the same Climb instances, so merges change the
        /// input climbs too. After each merge the scan restarts from the beginning, because the
        /// list has changed. It stops after a full pass with no merge.
        /// </summary>
        private static List<Climb> MergeClimbs(List<Climb> climbsOrig) {
            var resultList = new List<Climb>(climbsOrig);
            if (resultList.Count < 2) return resultList;
            var foundMerge = true;
            while (foundMerge) {
                foundMerge = false;
                for (var i = 0; i < resultList.Count - 1; i++) {
                    var current = resultList[i];
                    var next = resultList[i + 1];
                    var gap = next.StartDistance - current.EndDistance;
                    var span = next.EndDistance - current.StartDistance;
                    // Two conditions must hold: the gap must be at most 10% of the combined span,
                    // and the net grade from current's start to next's end must be at least 3%.
                    if (span > 0 && gap <= MergeClimbsMaxGapPercent * span) {
                        var totalAltitudeGain = next.Points.LastY - current.Points.FirstY;
                        var totalGradient = span > 0 ?
                            totalAltitudeGain / span * 100 :
                            0;
                        if (totalGradient >= ClimbThresholdGradePercent) {
                            current.Merge(next);
                            resultList.RemoveAt(i + 1);
                            foundMerge = true;
                            break;
                        }
                    }
                }
            }
            return resultList;
        }
        
        /// <summary>
        /// Drops climbs whose category is null, which covers a score below 3200 or a grade below 3%
        /// after merging. Category-5 climbs are kept only if they are at least 800 m long and
        /// average at least 4%.
        /// </summary>
        private static List<Climb> FilterClimbs(List<Climb> climbsOrig) {
            var climbs = new List<Climb>();
            foreach (var climb in climbsOrig) {
                if (string.IsNullOrEmpty(climb.Category)) continue;
                var final =
                    climb.Category == "5" &&
                    (climb.DistanceMeters < IgnoreCat5LengthMeters ||
                    climb.AverageGradePercent < IgnoreCat5GradientPercent);
                if (!final) {
                    climbs.Add(climb);
                }
            }
            return climbs;
        }
    }
}
