/*
 * Validates a local project before submission and fills a ProjectValidationReport with its
 * duration, frame rate, GPS point, precision, resolution, distance-gap and stability checks.
 * ValidateProjectAsync runs ValidateProjectNew on the thread pool. That method calls LoadData,
 * stops early if the report is not validable, then orders the files by GPS start time with
 * SortFiles and hands everything to CheckData. CheckData rewrites GPS point times in place: it
 * first closes the time gaps between consecutive files, then shifts times for frames cut out of
 * the video and removes points that fall inside cuts. GetInterVideoDiscontinuity reads the cut
 * data held by the PlaybackController singleton, loading it there if it is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using Sydenor.Backend.Project.Model;
using Sydenor.Backend.Project.VideoEditing;
using Sydenor.Backend.Project.VideoStability;
using Sydenor.UI.Analytics;
using Sydenor.UI.Player;
using Sydenor.Utils.GpsData;
using SydenorLib.Logging;
using UnityEngine;

namespace Sydenor.Backend.Project
{

    public static class ProjectSubmitValidator
    {

        public const int MinimumPointFix = 3;
        /// <summary>
        /// Points whose Precision is above this are dropped before the average precision is
        /// computed.
        /// </summary>
        public const int MaximumPointPrecision = 500;
        /// <summary>
        /// Points with Precision strictly below this are counted as the second figure passed to
        /// ValidPointCountCheck.
        /// </summary>
        private const int MinimumPrecision = 800;

        private static readonly ILogger Log = SydenorLogger.GetLogger();

        public static async Task<ProjectValidationReport> ValidateProjectAsync(ProjectsManager projectsManager, int projectId, VideoStabilityAnalyzer stabilityAnalyzer, IUiAnalyticsManager analytics)
        {
            // The whole validation is synchronous file and CPU work, so it is moved off the
            // calling thread.
            return await Task.Run(() => ValidateProjectNew(projectsManager, projectId, stabilityAnalyzer, analytics));
        }

        public static ProjectValidationReport ValidateProjectNew(ProjectsManager projectsManager, int projectId, VideoStabilityAnalyzer stabilityAnalyzer, IUiAnalyticsManager analytics)
        {
            var validationReport = new ProjectValidationReport();
            // When the project has no videos, LoadData sets ProjectCheck to false and returns two
            // nulls, so the validability test must come before anything uses files.
            var (files, videoCutDataValidator) = LoadData(projectsManager, projectId, validationReport);
            if (!validationReport.IsProjectValidable())
            {
                return validationReport;
            }

            SortFiles(files);
            VideoCutData cutData;
            var filePath = projectsManager.GetVideoCutDataFilePath(projectId);
            // A missing cut file is not an error: an empty VideoCutData is used and validation
            // continues.
            if (File.Exists(filePath))
            {
                cutData = VideoCutData.Deserialize(File.ReadAllText(filePath), analytics);
            }
            else
            {
                Log.Warn("VideoCutFileData file doesn't exist on disk");
                cutData = new VideoCutData(analytics);
            }
            CheckData(files, validationReport, cutData, videoCutDataValidator, stabilityAnalyzer, projectsManager, projectId);
            return validationReport;
        }

        /// <summary>
        /// Keys are the cumulative frame index at the end of each video file, in project order
        /// rather than GPS-time order. For example, frame counts 300, 450 and 200 give boundaries
        /// 300 and 750. Each value is the distance between the last GPS point of one file and the
        /// first point of the next.
        /// </summary>
        public static Dictionary<long, double> GetInterVideoDiscontinuity(int projectId, ProjectsManager projectsManager)
        {
            var projectData = projectsManager.GetLocalProject(projectId);


             // Cut data is shared through PlaybackController.Instance, so this may load it into
             // the player as a side effect.
             if (PlaybackController.Instance.VideoCutData == null)
            {
                PlaybackController.Instance.LoadOrCreateVideoCutData(projectsManager.GetVideoCutDataFilePath(projectId));
            }

            var cutData = PlaybackController.Instance.VideoCutData;

            if (cutData == null)
            {
                Log.Warn("Unable to get cut data.");
                return new Dictionary<long, double>();
            }
            
            var ret = new Dictionary<long, double>();
            
            long frame = 0;   
            var points = new Dictionary<LocalProjectVideoData, (GpsPoint, GpsPoint)>();
            
            (GpsPoint, GpsPoint) Points(LocalProjectVideoData videoData)
            {
                if (!points.ContainsKey(videoData))
                {
                    var gpsData = new LocalProjectGpsFileData();
                    gpsData.LoadGpsFileData(projectsManager.GetGpsFilePath(projectData.Id, videoData.GpsFileName), false);
                    gpsData.DataBasicCheck();
                    points.Add(videoData, (gpsData.Points[0], gpsData.Points[^1]));
                }
        
                return points[videoData];
            }
            
            // Stops one short of the end because each step looks at file i and file i+1; a
            // single-file project yields an empty dictionary.
            for (int i = 0; i < projectData.VideoFiles.Count - 1; i++)
            {
                frame += projectData.VideoFiles[i].VideoFrameCount;
                
                // Boundaries outside the kept range between StartFrame and EndFrame are ignored.
                if (cutData.StartFrame <= frame && cutData.EndFrame >= frame)
                {
                            
                        // The comparisons are strict, so a cutout area that starts or ends exactly
                        // on the boundary frame does not exclude it.
                        if (!cutData.CutoutAreas.Any(area => area.StartFrame < frame && area.EndFrame > frame))
                        {            
                            var onlyPoint1 = Points(projectData.VideoFiles[i]).Item2;
                            var onlyPoint2 = Points(projectData.VideoFiles[i + 1]).Item1;
                            
                            ret.Add(frame, onlyPoint1.PythagoreanDistanceTo(onlyPoint2));
                        }
                }

            }
            
            return ret;
        }

        /// <summary>
        /// Returns the video and GPS data for each file in project order, paired by index.
        /// </summary>
        private static (List<(LocalProjectVideoFileData, LocalProjectGpsFileData)>, VideoCutDataValidator) LoadData(ProjectsManager projectsManager,
                                                                                                                    int projectId,
                                                                                                                    ProjectValidationReport report)
        {
            var videoFilesData = new List<(LocalProjectVideoFileData, LocalProjectGpsFileData)>();
            var projectData = projectsManager.GetLocalProject(projectId);
            if (projectData.VideoFiles.Count == 0)
            {
                report.ProjectCheck.UpdateValue(false);
                return (null, null);
            }

            foreach (var fileData in projectData.VideoFiles)
            {
                var isVideoOk = true;
                var isGpsOk = true;
                var videoFile = new LocalProjectVideoFileData();
                var gpsFile = new LocalProjectGpsFileData();

                // A load failure in either file is only recorded as a flag. The file is still
                // added, so one bad file does not stop the loop, and ProjectFilesCheck gets one
                // entry per video.
                try
                {
                    videoFile.LoadVideoFileData(fileData.VideoFilePath);
                }
                catch (Exception)
                {
                    isVideoOk = false;
                }

                try
                {
                    gpsFile.LoadGpsFileData(projectsManager.GetGpsFilePath(projectId, fileData.GpsFileName), false);
                    gpsFile.DataBasicCheck();
                }
                catch (Exception)
                {
                    isGpsOk = false;
                }

                videoFilesData.Add((videoFile, gpsFile));
                report.ProjectFilesCheck.Value.Add((fileData.VideoFilePath, isVideoOk, isGpsOk));
            }

            var videoCutDataValidator = new VideoCutDataValidator(projectData);
            return (videoFilesData, videoCutDataValidator);
        }

        private static void SortFiles(List<(LocalProjectVideoFileData, LocalProjectGpsFileData)> files)
        {
            // Orders files by the time of their first GPS point. All later steps treat files[0] as
            // the start of the track and files.Last() as its end.
            files.Sort((l, r) => l.Item2.FirstPoint.Time.CompareTo(r.Item2.FirstPoint.Time));
            
            Log.Info($"ProjectSubmitValidator: Sorting files by time:\n{String.Join("\n", files.Select(x => $"{x.Item2.FirstPoint.Time} - {x.Item2.LastPoint.Time}"))}");
        }

        private static void CheckData(List<(LocalProjectVideoFileData, LocalProjectGpsFileData)> files,
                                      ProjectValidationReport report, 
                                      VideoCutData cutData,
                                      VideoCutDataValidator videoCutDataValidator,
                                      VideoStabilityAnalyzer stabilityAnalyzer,
                                      ProjectsManager projectsManager,
                                      int projectId)
        {
            var projectData = projectsManager.GetLocalProject(projectId);
            // The first duration is measured across the whole GPS span, including any gaps between
            // files. It is replaced after the cut adjustment.
            var trackStartTime = files.First().Item2.FirstPoint.Time;
            var gpsTrackDuration = files.Last().Item2.LastPoint.Time - trackStartTime;
            report.DurationCheck.UpdateValue(gpsTrackDuration);
            report.DurationCheckNoLimit.UpdateValue(gpsTrackDuration);
            // A zero or negative span ends the check here, so none of the later checks are
            // updated.
            if (gpsTrackDuration.TotalSeconds <= 0)
            {
                Log.Info("ProjectSubmitValidator: Gps start time is greater than end time.");
                return;
            }

            // Uses the largest per-file amount by which video duration exceeds GPS duration. A
            // failure is only logged, and checking continues.
            if (!report.DurationDifferenceCheck.UpdateValue(files.Max(x => x.Item1.VideoDuration - x.Item2.TotalDuration)))
            {
                Log.Info("ProjectSubmitValidator: Video duration exceeds GPS duration beyond the acceptable tolerance: " + 
                         $"{report.DurationDifferenceCheck.Value}s, when tolerance is {ProjectValidationReport.MaximumGpsVideoDurationDifference}s");
            }
            
            var allGpsPoints = new List<GpsPoint>();


            // Despite its name, this holds the already shifted time of the previous file's last
            // point, because it is updated inside the shifting loop below.
            var lastVideoOriginalEndTime = trackStartTime;
            foreach (var file in files)
            {
                foreach (var point in file.Item2.Points)
                {
                    // The unshifted time is kept, because the cut logic below maps points to video
                    // frames using OriginalTime.
                    point.OriginalTime = point.Time;
                }
                
                var fix = TimeSpan.Zero;
                // For the first file this equals trackStartTime, so fix stays zero.
                if (lastVideoOriginalEndTime > trackStartTime)
                {
                    var startTime = file.Item2.Points[0].Time;
                    fix = startTime.Subtract(lastVideoOriginalEndTime);
                    // Leaves one sampling interval between files instead of closing the gap fully.
                    // For example, if the previous file ends at :20 and the next starts at :30
                    // with its second point at :31, fix is 10 − 1 = 9 s and the first point moves
                    // to :21. This step needs at least two points in the file.
                    fix -= file.Item2.Points[1].Time - file.Item2.Points[0].Time;
                    
                    // A large gap is only logged and does not fail validation.
                    if (fix.TotalSeconds > 5)
                    {
                        Log.Info("ProjectSubmitValidator: Time between video viles is somewhere bigger then 5 sec" );
                    }
                }

                
                foreach (var point in file.Item2.Points)
                {
                    
                    point.Time = point.Time.Subtract(fix);
                    lastVideoOriginalEndTime = point.Time;
                    allGpsPoints.Add(point);
                }
            }

            // The first sorted file's frame rate is used for every frame-to-time conversion below.
            double fps = files[0].Item1.VideoFrameRate;
            report.FpsCheck.UpdateValue(fps);
            // DefaultIfEmpty(0) keeps Max from throwing when there are no counted file boundaries.
            report.MaximumDistanceBetweenPointsCheck.UpdateValue(GetInterVideoDiscontinuity(projectId, projectsManager).Values.DefaultIfEmpty(0).Max());
            videoCutDataValidator.TestAllCutoutAreas(cutData, (float)fps); // sets HasFaultGps and IsFaultCut
            foreach (var area in cutData.CutoutAreas)
            {
                // A cut flagged as faulty, with GPS that is not faulty, adds a jump across the
                // removed section. That jump competes with the file-boundary gaps for the maximum.
                if (area.IsFaultCut && !area.HasFaultGps)
                {
                    // We add distance between beginning and end of cutoff area.
                    report.MaximumDistanceBetweenPointsCheck.UpdateValue(Math.Max(area.Distance,
                        report.MaximumDistanceBetweenPointsCheck.Value));
                }
            }

            // Adjusting TRACK to CUTTED VIDEO duration.

            var allCutAreas = new List<(int Start, int End)>();

            // Frames before StartFrame are treated as one more cut area.
            if (cutData.StartFrame > 0)
            {
                allCutAreas.Add((0, cutData.StartFrame - 1));
            }

            foreach (var cutArea in cutData.CutoutAreas)
            {
                allCutAreas.Add((cutArea.StartFrame, cutArea.EndFrame));
            }
            var videoEndTime = allGpsPoints[^1].OriginalTime;
            // The end frame of the uncut video is derived from the last point's original time. For
            // example, 120.2 s at 30 fps gives ceil(3606) = 3606, and everything after EndFrame up
            // to that frame is also cut.
            var videoEndFrame = (int)Math.Ceiling(videoEndTime.Subtract(trackStartTime).TotalSeconds * fps);
            if (cutData.EndFrame < videoEndFrame)
            {
                allCutAreas.Add((cutData.EndFrame, videoEndFrame));
            }

            // Sorting by start lets the loop below consume areas from the front of the list as
            // points move forward in time.
            allCutAreas.Sort((a, b) => a.Item1.CompareTo(b.Item1));

            if (allCutAreas.Count > 0)
            {
                var fullCutDuration = 0d;
                // Points before the next area are shifted by all cut time so far. A point past the
                // area's end removes that area, adds its length, for example (599 − 300) / 30 ≈
                // 9.97 s, and is then shifted. A point inside the area is deleted.
                for (var index = 0; index < allGpsPoints.Count; index++)
                {
                    var point = allGpsPoints[index];
                    if (allCutAreas.Count == 0)
                    {
                        point.Time = point.Time.Subtract(TimeSpan.FromSeconds(fullCutDuration));
                        continue;
                    }

                    // The frame position comes from OriginalTime, meaning the point's place in the
                    // uncut video, not its stitched time.
                    var frame = (point.OriginalTime.Subtract(trackStartTime).TotalSeconds * fps);
                    var nextCutArea = allCutAreas[0];

                    if (frame < nextCutArea.Start)
                    {
                        point.Time = point.Time.Subtract(TimeSpan.FromSeconds(fullCutDuration));
                        continue;
                    }

                    if (frame > nextCutArea.End)
                    {
                        allCutAreas.RemoveAt(0);
                        fullCutDuration += (nextCutArea.End - nextCutArea.Start) / fps;
                        point.Time = point.Time.Subtract(TimeSpan.FromSeconds(fullCutDuration));
                        continue;
                    }

                    allGpsPoints.RemoveAt(index);
                    // Steps back so the element that moved into this index after the removal is
                    // not skipped.
                    index--;
                }
            }

            // The final durations replace the GPS-span values with the length of the video that
            // remains after cutting.
            var finalDur = TimeSpan.FromSeconds(cutData.GetTotalFrameDuration() / (float)fps);
            report.DurationCheck.UpdateValue(finalDur);
            report.DurationCheckNoLimit.UpdateValue(finalDur);
                
            // End of adjusting TRACK - END

            if (!report.ValidPointCountCheck.UpdateValue((
                allGpsPoints.Count,
                allGpsPoints.Count(p => p.Precision < MinimumPrecision)
            )))
            {
                Log.Info("ProjectSubmitValidator: No points in GPS data found.");
            }

            if (!report.MaximumDistanceBetweenPointsCheck.IsValid)
            {
                Log.Info("ProjectSubmitValidator: Maximum distance between points is over limit.");
            }

            // Average precision is computed only over points at or below MaximumPointPrecision,
            // and is −1 when none are left.
            allGpsPoints.RemoveAll((x) => x.Precision > MaximumPointPrecision);
            var averagePointAccuracy = allGpsPoints.Count > 0 ? allGpsPoints.Average(x => x.Precision) : -1;
            report.AveragePointPrecision.UpdateValue(averagePointAccuracy);
            var videoResolution = new Vector2(files[0].Item1.VideoWidth, files[0].Item1.VideoHeight);
            // A positive crop width scales the video resolution.
            if (projectData.CropData.width > 0)
                videoResolution *= projectData.CropData.width;
            report.VideoResolution.UpdateValue(videoResolution);
            // Cut bounds are converted from frames to seconds before being passed to the analyzer,
            // and a NaN score means there is no stability data.
            var stabilityScore = stabilityAnalyzer.GetStabilityScore(cutData.StartFrame / fps, cutData.EndFrame / fps, cutData.CutoutAreas.Select(x => (x.StartFrame / fps, x.EndFrame / fps)).ToList());
            var rating = 0d;
            report.HaveStabilityData = !double.IsNaN(stabilityScore);
            if (report.HaveStabilityData)
            {
                rating = VideoStabilityAnalyzer.ConvertStabilityScoreToRating(stabilityScore);
            }

            // Without stability data the rating stays 0 and is still compared here.
            if (rating < ProjectValidationReport.MinimumStabilityRating)
            {
                Log.Info($"ProjectSubmitValidator: Too low stability score ({rating}) for a track.");
            }
            report.StabilityScore.UpdateValue(rating);
            report.StabilityScoreRawData.UpdateValue(stabilityScore);
        }
    }
}
