/*
 * Drives the video cutting screen by connecting the project store, the shared PlaybackController
 * singleton and the CuttingScreen view. LoadProject subscribes to playback events and starts
 * loading. When VideoLoaded fires, OnVideoLoadedAsync loads the cut data, derives the earliest
 * GPS-acceptable start frame, builds a stability curve on a background thread, and then updates
 * the view on the main thread. Public frame arguments and results are in the current playback
 * quality, while VideoCutData works in high-quality frames, so every call converts at the
 * boundary. Edits that succeed rerun the cutout and standing-area tests, refresh the timeline and
 * save the cut data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydenor.Backend.FeatureFlags;
using Sydenor.Backend.Project;
using Sydenor.Backend.Project.Model;
using Sydenor.Backend.Project.VideoEditing;
using Sydenor.Backend.Project.VideoStability;
using Sydenor.Backend.Utils;
using SydenorLib.Maths;
using SydenorLib.Maths.Spline;
using SydenorLib.Utils;
using Sydenor.UI.Player;
using Sydenor.UI.Screens.Submit;
using Sydenor.Utils;
using Sydenor.Utils.GpsData;
using UnityEngine;
using UnityEngine.Assertions;

namespace Sydenor.UI.Screens.Cutting
{
    /// <summary>
    /// Holds per-screen editing state on top of PlaybackController.Instance, which owns the video,
    /// cut data and GPS files that every method here reads.
    /// </summary>
    public class CuttingScreenController : ScreenController
    {
        /// <summary>
        /// Window length in milliseconds; it is divided by the per-frame interval in ms, so at 30
        /// fps the window holds round(10000 / 33.33) = 300 samples.
        /// </summary>
        private const float GreenBufferZoneLength = 10000f;
        /// <summary>
        /// A window qualifies only when its largest precision value is strictly below this
        /// threshold.
        /// </summary>
        private const int GreenBufferZonePrecision = 600;

        /// <summary>
        /// One interpolated precision value per video-frame interval, concatenated across all GPS
        /// files; GetPrecisionData fills it once and later calls return the cached list unchanged.
        /// </summary>
        private readonly List<float> gpsPrecisionData = new();

        private readonly ProjectsManager projectsManager;
        private readonly CuttingScreen screen;
        private readonly IFeatureFlagManager featureManager;

        private LocalProjectData projectData;
        /// <summary>
        /// Each safe-margin warning is shown at most once for the lifetime of this controller.
        /// </summary>
        private bool warningShownStart;
        private bool warningShownFinish;
        private double currentVideoFps;
        /// <summary>
        /// The same analyzer instance is handed to the submit screen in ContinueToNextScreen.
        /// </summary>
        private readonly VideoStabilityAnalyzer stabilityAnalyzer = new();
        /// <summary>
        /// Stays null when no gyro data or valid fps exists or when analysis throws.
        /// </summary>
        private LinearSpline stabilityData;

        public bool IsProjectLowResReady { get; private set; }
        /// <summary>
        /// True only when cut data exists and holds at least one cutout area.
        /// </summary>
        public bool HasCutData => PlaybackController.Instance.VideoCutData is { CutoutAreas.Count: > 0 };
        /// <summary>
        /// Stays -1 until FindCorrectStartPointFrame finds a qualifying window; at -1 the check in
        /// SetStartPoint never blocks any non-negative frame.
        /// </summary>
        private int firstFrameAllowedForStart = -1;
        /// <summary>
        /// Null until the first OnVideoLoadedAsync completes.
        /// </summary>
        private List<long> interVideoDiscontinuity;
        /// <summary>
        /// Separates the first load from later VideoLoaded events, such as quality switches, so the
        /// playhead jumps to the start only once.
        /// </summary>
        private bool videoLoaded;
        private TimeSpan duration;

        public CuttingScreenController(CuttingScreen screen)
        {
            this.screen = screen;
            projectsManager = Caliburn.Micro.IoC.Get<ProjectsManager>();
            featureManager = Caliburn.Micro.IoC.Get<IFeatureFlagManager>();
        }

        /// <summary>
        /// Unsubscribes before dropping the project, so no handler runs against a project that is
        /// being released.
        /// </summary>
        public void OnDisable()
        {
            RemovePlaybackControllerEvents();
            PlaybackController.Instance.DropProject();
        }

        /// <summary>
        /// Shows the error dialog and stops if the id has no local project; otherwise the screen is
        /// filled once the playback controller reports the load result through events.
        /// </summary>
        public void LoadProject(int projectId)
        {
            projectData = projectsManager.GetLocalProject(projectId);

            if (projectData == null)
            {
                screen.HideFullScreenLoading();
                screen.ShowErrorOpeningProjectDialog();
                return;
            }

            IsProjectLowResReady = GoProLowResMatch.IsProjectLowResReady(projectData);


            var projectName = projectData.Name;

            // Duration in seconds and frame count are sums over all video files of the project.
            duration = TimeSpan.FromSeconds(projectData.VideoFiles.Sum(x => x.VideoDuration));
            var totalFrameCount = (int)projectData.VideoFiles.Sum(x => x.VideoFrameCount);

            var playbackController = PlaybackController.Instance;

            // Removing before adding keeps a single subscription when LoadProject runs again, as
            // it does from OnScreenReloaded.
            RemovePlaybackControllerEvents();
            AddPlaybackControllerEvents();

            playbackController.LoadProject(projectData, screen.ShowErrorOpeningVideoDialog);

            screen.Set(projectName, totalFrameCount, duration);
        }

        /// <summary>
        /// Hides the loading overlay here only on an unsuccessful or throwing switch; after a
        /// successful switch the overlay is left for the video-load path to hide.
        /// </summary>
        public async Task SetVideoQuality(VideoQuality quality)
        {
            screen.ShowFullScreenLoading();

            try
            {
                var success = await PlaybackController.Instance.SwitchQuality(quality);
                if (!success)
                {
                    screen.HideFullScreenLoading();
                }
            }
            catch (Exception)
            {
                screen.HideFullScreenLoading();
                screen.ShowErrorSwitchingQualityDialog();
                // Resets the quality selector to whatever quality the controller still reports
                // after the failure.
                screen.SetVideoQuality(PlaybackController.Instance.VideoQuality);
            }
        }


        private void AddPlaybackControllerEvents()
        {
            var playbackController = PlaybackController.Instance;

            playbackController.VideoLoaded += OnVideoLoaded;
            playbackController.VideoLoadFailed += OnVideoLoadFailed;
            playbackController.PlayStateChanged += PlayModeUpdate;
            playbackController.CurrentFrameChanged += CurrentFrameUpdate;
            playbackController.VideoCutDataNeedsSave += VideoCutDataNeedsSave;
        }

        private void RemovePlaybackControllerEvents()
        {
            var playbackController = PlaybackController.Instance;

            playbackController.VideoLoaded -= OnVideoLoaded;
            playbackController.VideoLoadFailed -= OnVideoLoadFailed;
            playbackController.PlayStateChanged -= PlayModeUpdate;
            playbackController.CurrentFrameChanged -= CurrentFrameUpdate;
            playbackController.VideoCutDataNeedsSave -= VideoCutDataNeedsSave;
        }

        /// <summary>
        /// async void event handler that catches and logs any exception from the load sequence and
        /// shows the error dialog, so a failure does not escape the event.
        /// </summary>
        private async void OnVideoLoaded(RenderTexture renderTexture, double frameRate)
        {
            try
            {
                await OnVideoLoadedAsync(renderTexture, frameRate);
            }
            catch (Exception e)
            {
                Log.Error(e);
                screen.ShowErrorOpeningProjectDialog();
            }
        }

        /// <summary>
        /// Updates the crop in three places: the project model, the playback controller and the
        /// saved cut data, and then saves the project.
        /// </summary>
        public void ApplyCrop(Rect rect)
        {
            projectData.CropData = new RectData(rect);
            PlaybackController.Instance.SetCropData(rect);
            SaveVideoCutData();
            projectsManager.SaveProject(projectData);
        }

        public Rect GetCrop()
        {
            return projectData.CropData.ToUnityRect();
        }

        /// <summary>
        /// Order matters: the fps is stored first because GetPrecisionData divides by it, and the
        /// cut data is loaded before FindCorrectStartPointFrame, which may move the start point
        /// inside it.
        /// </summary>
        private async Task OnVideoLoadedAsync(RenderTexture renderTexture, double frameRate)
        {
            currentVideoFps = frameRate;

            LoadOrCreateVideoCutData();
            FindCorrectStartPointFrame();
            LookForStandingAreas();
            TestAllCutoutAreas();
            TestStandingAreasCutouts();

            // Only the gyro analysis runs off the main thread; the code switches back before any
            // screen or playback call.
            await Awaitable.BackgroundThreadAsync();

            InitStabilityAnalysis();

            await Awaitable.MainThreadAsync();

            screen.SetVideo(renderTexture, frameRate, PlaybackController.Instance.CurrentVideoFrameCount, duration);
            if (!videoLoaded)
            {
                PlaybackController.Instance.JumpToStart();
            }

            // Two rendered frames pass before the discontinuity list is built and the timeline is
            // refreshed.
            await Awaitable.NextFrameAsync();
            await Awaitable.NextFrameAsync();

            // Keeps the keys whose discontinuity value is above 30; per GetInterVideoDiscontinuity
            // these keys are frame numbers.
            interVideoDiscontinuity =
                ProjectSubmitValidator.GetInterVideoDiscontinuity(projectData.Id, projectsManager)
                    .Where(kv => kv.Value > 30)
                    .Select(kv => kv.Key)
                    .ToList();

            screen.UpdateTimelinePoints();
            screen.HideFullScreenLoading();
            screen.OnVideoLoaded();
            videoLoaded = true;
        }

        /// <summary>
        /// Reloads the same project id and does nothing if no project was loaded.
        /// </summary>
        public void OnScreenReloaded()
        {
            if (projectData != null)
            {
                LoadProject(projectData.Id);
            }
        }

        /// <summary>
        /// Pushes the submit screen and passes it the project id and the already loaded stability
        /// analyzer.
        /// </summary>
        public void ContinueToNextScreen()
        {
            var screen = ScreensManager.Instance.PushScreen<SubmitScreen>();
            screen.LoadProject(projectData.Id, stabilityAnalyzer);
        }

        private void OnVideoLoadFailed()
        {
            screen.HideFullScreenLoading();
            screen.ShowErrorOpeningVideoDialog();
        }

        /// <summary>
        /// Handler for the controller's save request; the edit methods also call it directly after
        /// each successful change.
        /// </summary>
        private void VideoCutDataNeedsSave()
        {
            SaveVideoCutData();
        }

        private void SaveVideoCutData()
        {
            var videoCutDataFilePath = projectsManager.GetVideoCutDataFilePath(projectData.Id);
            PlaybackController.Instance.SaveVideoCutData(videoCutDataFilePath);
        }

        private void TestAllCutoutAreas()
        {
            PlaybackController.Instance.TestAllCutoutAreas();
        }

        public void LookForStandingAreas()
        {
            PlaybackController.Instance.LookForStandingAreas();
        }

        public void TestStandingAreasCutouts()
        {
            PlaybackController.Instance.TestStandingAreasCutouts();
        }

        /// <summary>
        /// Applies the project's stored crop to the freshly loaded or created cut data and saves it
        /// at once, so the file matches the project crop.
        /// </summary>
        private void LoadOrCreateVideoCutData()
        {
            var videoCutDataFilePath = projectsManager.GetVideoCutDataFilePath(projectData.Id);
            PlaybackController.Instance.LoadOrCreateVideoCutData(videoCutDataFilePath);


            var cropRect = projectData.CropData.ToUnityRect();
            PlaybackController.Instance.SetCropData(cropRect);

            SaveVideoCutData();
        }

        private void PlayModeUpdate(bool on)
        {
            screen.PlayModeUpdate(on);
        }

        private void CurrentFrameUpdate(int frame, bool frameValid)
        {
            screen.CurrentFrameUpdate(frame, frameValid, PlaybackController.Instance.IsPlaying);
        }

        /// <summary>
        ///     Returns start frame in current quality
        /// </summary>
        public int GetStartFrame()
        {
            return ConvertFrameToCurrentQuality(PlaybackController.Instance.VideoCutData.StartFrame);
        }

        /// Returns end frame in current quality
        public int GetEndFrame()
        {
            return ConvertFrameToCurrentQuality(PlaybackController.Instance.VideoCutData.EndFrame);
        }

        /// <summary>
        ///     Returns standing areas in official quality
        /// </summary>
        public List<VideoStandingData> GetStandingAreas()
        {
            // Standing areas are computed lazily on the first request.
            if (PlaybackController.Instance.StandingAreas == null)
            {
                LookForStandingAreas();
            }

            return PlaybackController.Instance.StandingAreas;
        }

        /// <summary>
        ///     Return cutout areas in current quality
        /// </summary>
        /// <returns>bool value represents if it's the selected one</returns>
        public IReadOnlyList<(int start, int end, bool isSelected, bool isFaultCut, bool hasFaultGps)>
            GetCutoutAreas()
        {
            // Each cut is flagged as selected by comparing it with == against
            // VideoCutData.Selected.
            var selected = PlaybackController.Instance.VideoCutData.Selected;

            var cuts = PlaybackController.Instance.VideoCutData.CutoutAreas;
            return cuts.Select(x => (
                ConvertFrameToCurrentQuality(x.StartFrame),
                ConvertFrameToCurrentQuality(x.EndFrame),
                x == selected,
                x.IsFaultCut,
                x.HasFaultGps)).ToList();
        }

        /// <summary>
        ///     Frame is in current quality
        /// </summary>
        /// <returns>
        ///     canSetStart, canSetEnd, canRemoveCut, canCutIn, canCutOut, canUndo, canRedo
        /// </returns>
        public (bool, bool, bool, bool, bool, bool, bool) GetAllowedActions(int frame)
        {
            // VideoCutData checks expect high-quality frames, so the current-quality frame is
            // converted once up front.
            frame = ConvertFrameToHighQuality(frame);

            return (
                PlaybackController.Instance.VideoCutData.CanSetStart(frame),
                PlaybackController.Instance.VideoCutData.CanSetEnd(frame),
                PlaybackController.Instance.VideoCutData.CanRemoveCut(),
                PlaybackController.Instance.VideoCutData.CanCutIn(frame),
                PlaybackController.Instance.VideoCutData.CanCutOut(frame),
                PlaybackController.Instance.VideoCutData.CanUndo(),
                PlaybackController.Instance.VideoCutData.CanRedo()
            );
        }

        /// <summary>
        ///     Frame is in current quality
        /// </summary>
        public bool CurrentFrameValid(int frame)
        {
            return PlaybackController.Instance.VideoCutData.IsFrameEnabled(ConvertFrameToHighQuality(frame));
        }

        /// <summary>
        /// Returns without side effects when there is nothing to undo; otherwise it follows the
        /// usual sequence of retesting, refreshing and saving.
        /// </summary>
        public void Undo()
        {
            if (!PlaybackController.Instance.VideoCutData.Undo())
            {
                return;
            }

            TestAllCutoutAreas();
            TestStandingAreasCutouts();
            screen.UpdateTimelinePoints();
            VideoCutDataNeedsSave();
        }

        public void Redo()
        {
            if (!PlaybackController.Instance.VideoCutData.Redo())
            {
                return;
            }

            TestAllCutoutAreas();
            TestStandingAreasCutouts();
            screen.UpdateTimelinePoints();
            VideoCutDataNeedsSave();
        }

        public void TrashCut()
        {
            if (!PlaybackController.Instance.VideoCutData.TrashCut())
            {
                return;
            }

            TestAllCutoutAreas();
            TestStandingAreasCutouts();
            screen.UpdateTimelinePoints();
            VideoCutDataNeedsSave();
        }

        /// <summary>
        ///     Frame is in current quality
        /// </summary>
        public void SetStartPoint(int frame)
        {
            // A start before the GPS-allowed frame always shows the precision warning, and it is
            // blocked unless the admin feature flag is on; the safe-margin warning is considered
            // only when that check does not trigger.
            if (firstFrameAllowedForStart > frame)
            {
                screen.ShowStartPrecisionWarning();
                if (!featureManager.GetBool(FeatureFlag.SydenorUgcAdmin, false))
                {
                    return;
                }
            }
            else if (PlaybackController.Instance.GetSafeMargins().startFrame > ConvertFrameToHighQuality(frame) && !warningShownStart)
            {
                screen.ShowSafeMarginWarning();
                warningShownStart = true;
            }

            // Nothing is retested or saved when VideoCutData rejects the new start.
            if (!PlaybackController.Instance.VideoCutData.SetStart(ConvertFrameToHighQuality(frame)))
            {
                return;
            }

            TestAllCutoutAreas();
            TestStandingAreasCutouts();
            screen.UpdateTimelinePoints();
            VideoCutDataNeedsSave();
        }

        public int GetAllowedStartFrame()
        {
            return firstFrameAllowedForStart;
        }

        /// <summary>
        ///     Frame is in current quality
        /// </summary>
        public void SetEndPoint(int frame)
        {
            // Unlike SetStartPoint, the end is applied first, and the safe-margin warning is shown
            // only when the end was accepted and lies past the margin end.
            if (!PlaybackController.Instance.VideoCutData.SetEnd(ConvertFrameToHighQuality(frame)))
            {
                return;
            }

            if (PlaybackController.Instance.GetSafeMargins().endFrame < ConvertFrameToHighQuality(frame) && !warningShownFinish)
            {
                screen.ShowSafeMarginWarning();
                warningShownFinish = true;
            }

            TestAllCutoutAreas();
            TestStandingAreasCutouts();
            screen.UpdateTimelinePoints();
            VideoCutDataNeedsSave();
        }

        /// <summary>
        ///     Frame is in current quality
        /// </summary>
        public void SetCutIn(int frame)
        {
            // The selected cut's end frame and the deselect flag are read before AddCutIn, because
            // the change may clear the selection.
            int? prevSelectedEndFrame = PlaybackController.Instance.VideoCutData.Selected?.EndFrame;
            var shouldDeselectCut = PlaybackController.Instance.VideoCutData.DeselectCutOnNextChange;

            if (!PlaybackController.Instance.VideoCutData.AddCutIn(ConvertFrameToHighQuality(frame)))
            {
                return;
            }

            TestAllCutoutAreas();
            TestStandingAreasCutouts();
            // If a fault cut still ends at the previously selected end frame and nothing is
            // selected now, it is selected again and the flag is set again, so a selected fault
            // cut stays selected through further edits.
            if (shouldDeselectCut && prevSelectedEndFrame.HasValue)
            {
                var c = PlaybackController.Instance.VideoCutData.CutoutAreas
                    .FirstOrDefault(x => x.EndFrame == prevSelectedEndFrame);
                if (c is { IsFaultCut: true } &&
                    PlaybackController.Instance.VideoCutData.Selected == null)
                {
                    PlaybackController.Instance.VideoCutData.SelectOrDeselect(prevSelectedEndFrame ?? 0);
                    PlaybackController.Instance.VideoCutData.DeselectCutOnNextChange = true;
                }
            }

            screen.UpdateTimelinePoints();
            VideoCutDataNeedsSave();
        }

        /// <summary>
        ///     Frame is in current quality
        /// </summary>
        public void SetCutOut(int frame)
        {
            // Mirror of SetCutIn: the selected cut is tracked by its start frame, which a cut-out
            // edit is matched on.
            int? prevSelectedStartFrame = PlaybackController.Instance.VideoCutData.Selected?.StartFrame;
            var shouldDeselectCut = PlaybackController.Instance.VideoCutData.DeselectCutOnNextChange;

            if (!PlaybackController.Instance.VideoCutData.AddCutOut(ConvertFrameToHighQuality(frame)))
            {
                return;
            }

            TestAllCutoutAreas();
            TestStandingAreasCutouts();
            if (shouldDeselectCut && prevSelectedStartFrame.HasValue)
            {
                var c = PlaybackController.Instance.VideoCutData.CutoutAreas
                    .FirstOrDefault(x => x.StartFrame == prevSelectedStartFrame);
                if (c is { IsFaultCut: true } &&
                    PlaybackController.Instance.VideoCutData.Selected == null)
                {
                    PlaybackController.Instance.VideoCutData.SelectOrDeselect(prevSelectedStartFrame ?? 0);
                    PlaybackController.Instance.VideoCutData.DeselectCutOnNextChange = true;
                }
            }

            screen.UpdateTimelinePoints();
            VideoCutDataNeedsSave();
        }

        /// <summary>
        ///     Frame is in current quality
        /// </summary>
        public (int, int, bool) PreviewCutIn(int frame)
        {
            // Returns (-1, -1, false) when no preview cut exists; otherwise it returns the preview
            // bounds in current quality and whether a cut is selected.
            var cut = PlaybackController.Instance.VideoCutData.PreviewCutIn(ConvertFrameToHighQuality(frame));

            if (cut == null)
            {
                return (-1, -1, false);
            }

            return (ConvertFrameToCurrentQuality(cut.StartFrame), ConvertFrameToCurrentQuality(cut.EndFrame),
                PlaybackController.Instance.VideoCutData.Selected != null);
        }

        /// <summary>
        ///     Frame is in current quality
        /// </summary>
        public (int, int, bool) PreviewCutOut(int frame)
        {
            var cut = PlaybackController.Instance.VideoCutData.PreviewCutOut(ConvertFrameToHighQuality(frame));

            if (cut == null)
            {
                return (-1, -1, false);
            }

            return (ConvertFrameToCurrentQuality(cut.StartFrame), ConvertFrameToCurrentQuality(cut.EndFrame),
                PlaybackController.Instance.VideoCutData.Selected != null);
        }

        /// <summary>
        ///     Frame is in current quality
        /// </summary>
        public void TrySelectCuts(int frame)
        {
            // Refreshes the timeline only when the selection changed; selection changes are not
            // saved.
            if (!PlaybackController.Instance.VideoCutData.SelectOrDeselect(ConvertFrameToHighQuality(frame)))
            {
                return;
            }

            screen.UpdateTimelinePoints();
        }

        /// returns frame number
        public List<long> GetInterVideoDiscontinuity()
        {
            // Returns null before the first video load completes.
            return interVideoDiscontinuity;
        }

        /// <summary>
        /// Resamples each GPS file's precision at one sample per video frame by interpolating
        /// linearly between the surrounding points. For example, with points at 0 ms (precision
        /// 100) and 1000 ms (precision 300) at 30 fps, the interval is 33.33 ms, ceil(1000 / 33.33)
        /// gives 30 samples, and the sample at 500 ms gets 200.
        /// </summary>
        public List<float> GetPrecisionData()
        {
            if (gpsPrecisionData.Count > 0)
            {
                return gpsPrecisionData;
            }

            var gpsInterval = 1000.0 / currentVideoFps;

            foreach (var gpsFile in PlaybackController.Instance.GpsFiles)
            {
                // Points are sorted by time because the forward-only scan below relies on
                // increasing times; files with fewer than two points add no samples.
                var gpsPoints = gpsFile.Points.OrderBy(p => p.Time).ToList();
                if (gpsPoints.Count < 2)
                {
                    continue;
                }

                var startTime = gpsPoints.First().Time;
                var endTime = gpsPoints.Last().Time;
                var totalDurationMs = (endTime - startTime).TotalMilliseconds;
                var sampleCount = (int)Math.Ceiling(totalDurationMs / gpsInterval);

                var currentIndex = 0;

                for (var i = 0; i < sampleCount; i++)
                {
                    var sampleTime = startTime.AddMilliseconds(i * gpsInterval);


                    // Sample times only increase, so the index only moves forward and each file is
                    // walked once.
                    while (currentIndex + 1 < gpsPoints.Count &&
                           gpsPoints[currentIndex + 1].Time <= sampleTime)
                    {
                        currentIndex++;
                    }


                    // From the last point onward there is nothing to interpolate toward, so the
                    // last precision is repeated.
                    if (currentIndex + 1 >= gpsPoints.Count)
                    {
                        gpsPrecisionData.Add((float)gpsPoints.Last().Precision);
                        continue;
                    }

                    var p0 = gpsPoints[currentIndex];
                    var p1 = gpsPoints[currentIndex + 1];

                    var totalGapMs = (p1.Time - p0.Time).TotalMilliseconds;
                    var offsetMs = (sampleTime - p0.Time).TotalMilliseconds;
                    var t = offsetMs / totalGapMs;

                    var interpolatedPrecision = p0.Precision + t * (p1.Precision - p0.Precision);
                    gpsPrecisionData.Add((float)interpolatedPrecision);
                }
            }

            return gpsPrecisionData;
        }

        /// <summary>
        /// Slides a window of gpsInWindow precision samples over the data and takes the first
        /// sample index whose trailing window peaks below the threshold as the earliest allowed
        /// start. At 30 fps with the first 300 samples all below 600, i = 299, which is logged as
        /// 10.0 s. If no window qualifies, the field keeps its previous value.
        /// </summary>
        public void FindCorrectStartPointFrame()
        {
            if (gpsPrecisionData.Count == 0)
            {
                GetPrecisionData();
            }

            var gpsInterval = 1000.0 / currentVideoFps;
            var gpsInWindow = Mathf.RoundToInt((float)(GreenBufferZoneLength / gpsInterval));

            var q = new Queue<float>();
            for (var i = 0; i < gpsPrecisionData.Count; i++)
            {
                if (q.Count >= gpsInWindow)
                {
                    q.Dequeue();
                }

                q.Enqueue(gpsPrecisionData[i]);

                if (q.Count != gpsInWindow)
                {
                    continue;
                }

                // The peak starts at 0, so a window of all-negative values counts as peak 0.
                var seqMax = 0f;
                foreach (var v in q)
                {
                    if (seqMax < v)
                    {
                        seqMax = v;
                    }
                }

                if (seqMax >= GreenBufferZonePrecision)
                {
                    continue;
                }

                Log.Info($"Start allowed at {i * gpsInterval / 1000:F1} Seconds with peak {seqMax:F2} (breakpoint: {GreenBufferZonePrecision})");
                firstFrameAllowedForStart = i;
                // For users without the admin flag, a start point earlier than the allowed frame
                // is moved forward to it.
                if (GetStartFrame() < firstFrameAllowedForStart &&
                    !featureManager.GetBool(FeatureFlag.SydenorUgcAdmin, false))
                {
                    SetStartPoint(firstFrameAllowedForStart);
                }

                break;
            }
        }

        /// <summary>
        /// Any failure is logged and leaves the stability curve empty (null) instead of stopping
        /// the video load.
        /// </summary>
        private void InitStabilityAnalysis()
        {
            try
            {
                LoadStabilityAnalyzerData();
                // The return value is unused; CreateStabilityData assigns stabilityData itself,
                // except on its early return, which leaves the field unchanged.
                CreateStabilityData(currentVideoFps);
            }
            catch (Exception e)
            {
                Log.Error("Error while initializing stability analyzer: " + e.Message);
                stabilityData = null;
            }
        }

        private void LoadStabilityAnalyzerData()
        {
            var gyroFilePaths = projectsManager.GetGyroFilePaths(projectData.Id);
            if (!gyroFilePaths.IsNullOrEmpty())
            {
                stabilityAnalyzer.LoadGyroData(gyroFilePaths);
            }
        }

        public LinearSpline GetStabilityData()
        {
            return stabilityData;
        }

        /// <summary>
        /// Samples the stability score every 10 seconds, centred on each interval (5 s, 15 s, 25 s,
        /// ...) while below the analyzer duration, and keys each rating by frame = seconds × fps.
        /// For example, at 30 fps and 32 s it yields points at frames 150, 450 and 750; NaN scores
        /// are skipped.
        /// </summary>
        private LinearSpline CreateStabilityData(double videoFps)
        {
            if (stabilityAnalyzer.SampleCount == 0 || videoFps <= 0)
            {
                return null;
            }

            stabilityData = new LinearSpline();

            var aggregationIntervalSeconds = 10;
            var halfInterval = aggregationIntervalSeconds / 2.0;

            var currentSeconds = halfInterval;
            while (currentSeconds < stabilityAnalyzer.Duration)
            {
                var stabilityScore = stabilityAnalyzer.GetStabilityScore(currentSeconds);
                if (!double.IsNaN(stabilityScore))
                {
                    var rating = VideoStabilityAnalyzer.ConvertStabilityScoreToRating(stabilityScore);
                    var frame = currentSeconds * videoFps;
                    stabilityData.AddPoint(frame, rating);
                }

                currentSeconds += aggregationIntervalSeconds;
            }

            return stabilityData;
        }

        /// <summary>
        /// The cast truncates the controller's converted frame toward zero.
        /// </summary>
        private int ConvertFrameToCurrentQuality(float frame)
        {
            return (int)PlaybackController.Instance.ConvertFrameToCurrentQuality(frame);
        }

        private int ConvertFrameToHighQuality(float frame)
        {
            return (int)PlaybackController.Instance.ConvertFrameToHighQuality(frame);
        }

        public void GoToNextCutPosition()
        {
            var playbackController = PlaybackController.Instance;
            // The playhead is converted to high quality for comparison with cut frames, and the
            // result is converted back before seeking.
            var frame = playbackController.ConvertFrameToHighQuality(playbackController.TargetFrame);
            var targetFrame = FindNextCutFrame(frame);

            if (targetFrame != null)
            {
                PlaybackController.Instance.Seek(
                    playbackController.ConvertFrameToCurrentQuality(targetFrame.Value));
            }
        }


        public void GoToPreviousCutPosition()
        {
            var playbackController = PlaybackController.Instance;
            var frame = playbackController.ConvertFrameToHighQuality(playbackController.TargetFrame);
            var targetFrame = FindPreviousCutFrame(frame);
            if (targetFrame != null)
            {
                playbackController.Seek(playbackController.ConvertFrameToCurrentQuality(targetFrame.Value));
            }
        }

        /// <summary>
        /// Inside a cut [start, end) it returns that cut's end; otherwise it returns the nearest
        /// start after the frame; past the last cut it wraps to the first cut's start. With cuts
        /// [100,200] and [300,400], frame 150 gives 200, frame 250 gives 300, and frame 450 gives
        /// 100.
        /// </summary>
        private static float? FindNextCutFrame(float frameHq)
        {
            // ToList sorts a copy, so the order of the cut data itself is untouched.
            var cuts = PlaybackController.Instance.VideoCutData?.CutoutAreas?.ToList();
            if (cuts is null || cuts.Count == 0) return null;

            cuts.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));

            float? nextStart = null;

            foreach (var c in cuts)
            {
                if (frameHq >= c.StartFrame && frameHq < c.EndFrame)
                {
                    return c.EndFrame;
                }

                if (c.StartFrame <= frameHq)
                {
                    continue;
                }

                if (nextStart is null || c.StartFrame < nextStart.Value)
                {
                    nextStart = c.StartFrame;
                }
            }

            return nextStart ?? cuts.First().StartFrame;
        }

        /// <summary>
        /// Inside a cut (start, end] it returns that cut's start; otherwise it returns the latest
        /// end before the frame; before every cut it wraps to the end of the last cut in start
        /// order. With cuts [100,200] and [300,400], frame 350 gives 300, frame 250 gives 200, and
        /// frame 50 gives 400.
        /// </summary>
        private static float? FindPreviousCutFrame(float frameHq)
        {
            var cuts = PlaybackController.Instance.VideoCutData?.CutoutAreas?.ToList();
            if (cuts is null || cuts.Count == 0) return null;

            cuts.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));

            float? prevEnd = null;

            foreach (var c in cuts)
            {
                if (frameHq > c.StartFrame && frameHq <= c.EndFrame)
                {
                    return c.StartFrame;
                }

                if (c.EndFrame >= frameHq)
                {
                    continue;
                }

                if (prevEnd is null || c.EndFrame > prevEnd.Value)
                {
                    prevEnd = c.EndFrame;
                }
            }

            return prevEnd ?? cuts.Last().EndFrame;
        }
    }
}
