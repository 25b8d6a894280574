/*
 * Checks a local project's video cuts against the GPS tracks recorded with its video files. The
 * tracks are loaded once, in the constructor, and all later work reads GpsFiles.
 * LookForStandingAreas finds stretches where the recorder barely moves and returns them as frame
 * ranges. TestStandingAreasCutouts marks which of those stretches lie fully inside a cutout.
 * TestAllCutoutAreas compares the position just before each cutout with the position just after it
 * and flags large jumps. Frames and GPS times are linked by seconds since the first GPS point
 * multiplied by the video frame rate. A point counts as valid only when its fix and precision meet
 * the ProjectSubmitValidator limits. With no GPS files, which means an AR-only video, the public
 * methods return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using NLog;
using Sydenor.Backend.Project.Model;
using Sydenor.Utils.GpsData;
using SydenorLib.Logging;

namespace Sydenor.Backend.Project.VideoEditing
{
    public class VideoCutDataValidator
    {
        private static readonly ILogger log = SydenorLogger.GetLogger();

        /// <summary>
        /// Taken from the Caliburn.Micro IoC container; here it only resolves GPS file paths.
        /// </summary>
        private readonly ProjectsManager projectsManager;
        /// <summary>
        /// Holds one entry per video file that has a GPS file name, in video-file order rather than
        /// time order.
        /// </summary>
        public List<LocalProjectGpsFileData> GpsFiles { get; private set; }

        public VideoCutDataValidator(LocalProjectData project)
        {
            projectsManager = IoC.Get<ProjectsManager>();
            LoadGpsData(project);
        }

        private void LoadGpsData(LocalProjectData project)
        {
            GpsFiles = new List<LocalProjectGpsFileData>();

            // One try block wraps the whole loop, so an error on any file is logged and stops
            // loading; files added before the error stay, and GpsFiles may be partial.
            try
            {
                foreach (var vf in project.VideoFiles)
                {
                    if (!string.IsNullOrEmpty(vf.GpsFileName))
                    {
                        var gpsFilePath = projectsManager.GetGpsFilePath(project.Id, vf.GpsFileName);

                        var gpsData = new LocalProjectGpsFileData();
                        gpsData.LoadGpsFileData(gpsFilePath, false);
                        gpsData.DataBasicCheck();

                        GpsFiles.Add(gpsData);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e, "Failed to load GPS data.");
            }
        }

        public void TestStandingAreasCutouts(VideoCutData videoCutData, List<VideoStandingData> standingAreas)
        {
            if (GpsFiles == null || GpsFiles.Count == 0)
            {
                // AR only video - cannot be cut from standingAreas
                return;
            }

            if (standingAreas == null || standingAreas.Count == 0)
            {
                // nothing to cut
                return;
            }

            foreach (var standingArea in standingAreas)
            {
                // The flag is reset first, so the result reflects only the current cut data; a
                // null videoCutData leaves every area unmarked.
                standingArea.IsCutout = false;
                if (videoCutData != null)
                {
                    foreach (var cutoutArea in videoCutData.CutoutAreas)
                    {
                        // An area counts only when a single cutout contains it completely: a
                        // cutout 100–300 covers a standing area 120–280 but not 90–280.
                        if (cutoutArea.StartFrame <= standingArea.StartFrame &&
                            cutoutArea.EndFrame >= standingArea.EndFrame)
                        {
                            standingArea.IsCutout = true;
                            break;
                        }
                    }
                }
            }
        }

        public List<VideoStandingData> LookForStandingAreas(float currentVideoFrameRate)
        {
            var standingAreas = new List<VideoStandingData>();

            if (GpsFiles == null || GpsFiles.Count == 0)
            {
                // AR only video - cannot be cut from standingAreas
                return standingAreas;
            }

            // Thresholds: enter standing when a point lies within 2 m of the mean of the next
            // points, stay while the mean points move at 2 m/s or less, and average over a window
            // of about 4 s.
            double stepDistanceInMeters = 2;
            double stepDistanceSpeedInMetersPerSecond = 2;
            double speedTime = 4;

            bool speedOk = false;
            GpsPoint lastHighSpeedPoint = null;

            int standingAreaStartFrame = -1;
            int standingAreaEndFrame = -1;

            // Points from all files merged into one time-corrected list; frame numbers below are
            // measured from its first time.
            var data = MergeGpsData(GpsFiles);

            if (data.Count == 0)
            {
                return standingAreas;
            }

            var startTime = data[0].Time;
            var endTime = data[data.Count - 1].Time;

            if (startTime == DateTime.MinValue || endTime == DateTime.MinValue || startTime >= endTime)
            {
                return standingAreas;
            }

            // For each valid point i, the valid points after it are averaged up to and including
            // the first one more than 4 s later, which gives a smoothed mean point.
            for (int i = 0; i < data.Count; i++)
            {
                var point = data[i];

                if (point.Fix < ProjectSubmitValidator.MinimumPointFix || point.Precision > ProjectSubmitValidator.MaximumPointPrecision) continue;

                // Stays true when no valid point lies more than 4 s after i, meaning the scan has
                // reached the tail of the track.
                bool isLastPoint = true;

                double sumLatitude = 0;
                double sumLongitude = 0;
                double sumElevation = 0;
                double sumTime = 0;
                int numberOfPointsInSpeedTime = 0;

                for (int j = i + 1; j < data.Count; j++)
                {
                    var neighbourPoint = data[j];

                    if (neighbourPoint.Fix < ProjectSubmitValidator.MinimumPointFix || neighbourPoint.Precision > ProjectSubmitValidator.MaximumPointPrecision) continue;

                    sumLatitude += neighbourPoint.Latitude;
                    sumLongitude += neighbourPoint.Longitude;
                    sumElevation += neighbourPoint.Elevation;
                    // Times are averaged as seconds since startTime and then turned back into a
                    // timestamp for the mean point.
                    sumTime += neighbourPoint.Time.Subtract(startTime).TotalSeconds;
                    numberOfPointsInSpeedTime++;

                    var neighbourTime = neighbourPoint.Time.Subtract(point.Time).TotalSeconds;
                    if (neighbourTime > speedTime)
                    {
                        isLastPoint = false;
                        break;
                    }
                }

                if (isLastPoint)
                {
                    // A standing area still open at the tail is closed at the last data index, and
                    // the scan ends either way.
                    if (speedOk)
                    {
                        standingAreaEndFrame = data.Count - 1;
                        var from = (int) ((data[standingAreaStartFrame].Time - startTime).TotalSeconds * currentVideoFrameRate);
                        var to = (int) ((data[standingAreaEndFrame].Time - startTime).TotalSeconds * currentVideoFrameRate);
                        standingAreas.Add(new VideoStandingData(from, to));
                    }
                    break;
                }

                if (numberOfPointsInSpeedTime == 0) continue;

                sumLatitude /= numberOfPointsInSpeedTime;
                sumLongitude /= numberOfPointsInSpeedTime;
                sumElevation /= numberOfPointsInSpeedTime;

                sumTime /= numberOfPointsInSpeedTime;
                var newTime = startTime.AddSeconds(sumTime);

                var meanPoint = new GpsPoint(sumLatitude, sumLongitude, sumElevation, newTime);

                // The first mean point only seeds the reference for speed; it cannot produce a
                // speed on its own.
                if (lastHighSpeedPoint == null)
                {
                    lastHighSpeedPoint = meanPoint;
                    continue;
                }

                var actualDistance = meanPoint.DistanceTo(lastHighSpeedPoint);
                var actualTime = meanPoint.Time.Subtract(lastHighSpeedPoint.Time).TotalSeconds;
                // Two mean points with the same time would divide by zero, so this one is skipped
                // without replacing the reference.
                if (actualTime == 0)
                {
                    continue;
                }

                var speed = actualDistance / actualTime;

                // The reference is replaced by every new mean point, whatever the speed, so speed
                // is always measured between consecutive mean points.
                lastHighSpeedPoint = meanPoint;

                var meanDistanceFromPreviousPoint = point.DistanceTo(meanPoint);

                // Hysteresis: while moving, standing starts when the current point is within 2 m
                // of its look-ahead mean; while standing, it continues until the mean speed goes
                // above 2 m/s.
                bool isSpeedOk = speedOk
                    ? speed <= stepDistanceSpeedInMetersPerSecond
                    : meanDistanceFromPreviousPoint <= stepDistanceInMeters;
                if (isSpeedOk != speedOk)
                {
                    if (isSpeedOk)
                    {
                        // Data index where the standing area begins; it is converted to a frame
                        // when the area closes.
                        standingAreaStartFrame = i;
                    }
                    else
                    {
                        standingAreaEndFrame = i;

                        // Index to frame: seconds since the first merged point times the frame
                        // rate, truncated, so a point 12.5 s in at 30 fps gives frame 375.
                        var from = (int) ((data[standingAreaStartFrame].Time - startTime).TotalSeconds * currentVideoFrameRate);
                        var to = (int) ((data[standingAreaEndFrame].Time - startTime).TotalSeconds * currentVideoFrameRate);

                        standingAreas.Add(new VideoStandingData(from, to));
                    }
                    speedOk = isSpeedOk;
                }
            }

            return standingAreas;
        }

        public void TestAllCutoutAreas(VideoCutData videoCutData, float currentVideoFrameRate)
        {
            if (videoCutData == null)
            {
                return;
            }

            var cutoutAreas = videoCutData.CutoutAreas;
            if (cutoutAreas == null || cutoutAreas.Count == 0)
            {
                return;
            }

            if (GpsFiles == null || GpsFiles.Count == 0)
            {
                // AR only video - cannot be tested with GpsFile
                return;
            }

            // Times come from the first and last entries in GpsFiles, which keep video order; they
            // are not sorted by time as they are in MergeGpsData.
            var startTime = GpsFiles[0].StartTime;
            var endTime = GpsFiles[GpsFiles.Count - 1].EndTime;
            if (startTime == DateTime.MinValue || endTime == DateTime.MinValue || startTime >= endTime)
            {
                return;
            }

            // Only the list copy is sorted; its items are the caller's cutout objects, so the
            // flags set below land on them.
            var cutoutAreasSorted = cutoutAreas.ToList();
            cutoutAreasSorted.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));

            var currentCutoutIndex = 0;
            var currentCutout = cutoutAreasSorted[currentCutoutIndex];
            // Frame to time: 300 at 30 fps gives startTime plus 10 s.
            var startTimeCutout = startTime.AddSeconds(currentCutout.StartFrame / currentVideoFrameRate);
            var endTimeCutout = startTime.AddSeconds(currentCutout.EndFrame / currentVideoFrameRate);

            // Seeds the "before" position with the first recorded point, so a cutout with no valid
            // point ahead of it is measured from there.
            GpsPoint lastPoint = GpsFiles.First().Points.First();
            GpsPoint correspondingPoint = null;

            int lossFixPoints = 0;
            int correspondingPointsWithoutFix = 0;

            var filesLifesDisplacement = TimeSpan.Zero;
            var lastFilePoint = startTime;

            var terminate = false;
            foreach (var gpsFile in GpsFiles)
            {
                // From the second file on, the pause between files, less this file's first sample
                // interval, is added to the displacement. For example, a previous file ending
                // 10:00:10, a next file starting 10:00:15 and a 1 s interval add 4 s, so the next
                // file's first point is treated as 10:00:11. This step reads Points[1], so the
                // file needs at least two points.
                if (lastFilePoint > startTime)
                {
                    var firstFilePointStartTime = gpsFile.Points[0].Time.Subtract(lastFilePoint);
                    firstFilePointStartTime -= (gpsFile.Points[1].Time - gpsFile.Points[0].Time);
                    filesLifesDisplacement += firstFilePointStartTime;
                }


                foreach (var point in gpsFile.Points)
                {
                    var pointTimeShift = point.Time.Subtract(filesLifesDisplacement);
                    lastFilePoint = point.Time;

                    var fix = point.Fix >= ProjectSubmitValidator.MinimumPointFix && point.Precision <= ProjectSubmitValidator.MaximumPointPrecision;

                    // Before the cutout, each valid point becomes the latest "before" position and
                    // clears the loss counter, and invalid points are counted. Points inside the
                    // cutout match neither branch and are ignored.
                    if (pointTimeShift < startTimeCutout)
                    {
                        if (fix)
                        {
                            lastPoint = point;
                            lossFixPoints = 0;
                        }
                        else
                        {
                            lossFixPoints++;
                        }
                    }
                    else if (pointTimeShift > endTimeCutout)
                    {
                        if (lastPoint != null)
                        {
                            var pointsOnCorrectTime = false;
                            // An invalid point is still accepted once it reaches the next cutout's
                            // start, so the search for an "after" point never runs into the
                            // following cutout.
                            if (!fix && currentCutoutIndex < (cutoutAreasSorted.Count - 1))
                            {
                                var startTimeNext =
                                    startTime.AddSeconds(cutoutAreasSorted[currentCutoutIndex + 1].StartFrame / currentVideoFrameRate);

                                pointsOnCorrectTime = pointTimeShift >= startTimeNext;
                            }

                            if (fix || pointsOnCorrectTime)
                            {
                                correspondingPoint = point;

                                double distance = lastPoint.DistanceTo(correspondingPoint);
                                // A jump of more than 30 m across the cutout marks it as a faulty
                                // cut.
                                var faultCut = distance > 30;
                                cutoutAreasSorted[currentCutoutIndex].IsFaultCut = !fix || faultCut;
                                // Faulty GPS is reported when the "after" point is invalid, or
                                // when a faulty cut had invalid points next to either edge.
                                cutoutAreasSorted[currentCutoutIndex].HasFaultGps = !fix || (faultCut && (lossFixPoints > 0 || correspondingPointsWithoutFix > 0));
                                cutoutAreasSorted[currentCutoutIndex].Distance = distance;

                                currentCutoutIndex++;

                                if (currentCutoutIndex >= cutoutAreasSorted.Count)
                                {
                                    terminate = true;
                                    break;
                                }
                                else
                                {
                                    currentCutout = cutoutAreasSorted[currentCutoutIndex];
                                    startTimeCutout = startTime.AddSeconds(currentCutout.StartFrame / currentVideoFrameRate);
                                    endTimeCutout = startTime.AddSeconds(currentCutout.EndFrame / currentVideoFrameRate);

                                    // The "after" point of this cutout becomes the starting
                                    // "before" point of the next one, so consecutive cutouts are
                                    // chained.
                                    lastPoint = correspondingPoint;
                                    correspondingPoint = null;

                                    correspondingPointsWithoutFix = 0;
                                    lossFixPoints = 0;
                                }
                            }
                            else
                            {
                                correspondingPointsWithoutFix++;
                            }
                        }
                    }
                }

                // The inner break only leaves the point loop, so this flag stops the file loop
                // once every cutout is graded; cutouts never reached keep their earlier values.
                if (terminate)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Merge GPS data points from gpsFiles array and adjust time shift of following GpsFiles 
        /// </summary>
        private static List<GpsPoint> MergeGpsData(List<LocalProjectGpsFileData> gpsFiles)
        {
            var merged = new List<GpsPoint>();

            // Files that are null or have no points are dropped and the rest are ordered by start
            // time; a null list gives an empty result.
            var ordered = gpsFiles?
                .Where(f => f?.Points != null && f.Points.Count > 0)
                .OrderBy(f => f.StartTime)
                .ToList();

            if (ordered == null || ordered.Count <= 0)
            {
                return merged;
            }

            // Approximate gps data point interval with interval of first gps data file
            var firstpoints = ordered[0].Points;
            // The estimate is the first file's time span divided by its point count: 101 points
            // over 100 s gives about 0.99 s.
            var intervalEstimated = (firstpoints[firstpoints.Count - 1].Time.Subtract(ordered[0].Points[0].Time).TotalSeconds) / ordered[0].Points.Count;

            var accumulatedShift = TimeSpan.Zero;
            DateTime? lastAbsoluteTime = null;

            foreach (var gpsFile in ordered)
            {
                var first = gpsFile.Points[0];

                // integrate correction of current gps file first point time
                if (lastAbsoluteTime != null)
                {
                    // The gap between this file's shifted first point and the previous file's
                    // shifted last point is corrected to one estimated interval. With a previous
                    // end of 10:01:40, a start of 10:01:50 and a 1 s interval, the correction is
                    // −9 s and the first point lands at 10:01:41. The shift carries over to all
                    // later files.
                    var gap = (first.Time + accumulatedShift - lastAbsoluteTime.Value).TotalSeconds;
                    var correction = intervalEstimated - gap;

                    // Corrections smaller than a microsecond are ignored.
                    if (Math.Abs(correction) > 0.000001)
                    {
                        accumulatedShift += TimeSpan.FromSeconds(correction);
                    }
                }

                // save new file data with corrected time
                merged.AddRange(gpsFile.Points.Select(p => new GpsPoint(p) { Time = p.Time + accumulatedShift }));

                // addi container file duration for next container
                lastAbsoluteTime = gpsFile.Points[gpsFile.Points.Count - 1].Time + accumulatedShift;
            }

            return merged;
        }
    }
}
