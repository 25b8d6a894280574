/*
 * Drives a route summary screen: it loads an AR project by id, derives route figures from the
 * scene and the trimmed GPS profile, and keeps a thumbnail that is either a saved image, a
 * user-picked file or an automatic video snapshot. It then offers actions on the loaded project:
 * an in-ride preview, cloud save and load, publishing, and switching route access. The local
 * summary record (summaryData) is the shared state, and every edit is written back through
 * ProjectController.SaveSummaryData. Remote metadata lives in projectData, taken from
 * RemoteProjectsManager. A load must finish before anything that reads summaryData, projectData,
 * Climbs or Segments is used.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using static Sydenor.I18n;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Serialization;
using Sydenor.Backend.AnalyticsNew;
using Sydenor.Backend.FeatureFlags;
using Sydenor.Backend.Project;
using Sydenor.Backend.Project.Remote;
using Sydenor.Backend.Project.Remote.Model;
using Sydenor.Backend.Segments;
using Sydenor.Backend.Settings;
using Sydenor.Backend.Video;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Screens;
using Sydenor.UI.Screens.Summary;
using static Sydenor.Utils.ClimbDetector;
using SydenorLib.Utils;
using SydenorLib.Utils.Image;
using SydenorLib.Utils.Threading;
using UnityEngine;
using Utils.GpsData;

namespace Sydenor.UI.Screens.Summary
{
    /// <summary>
    /// Holds no data of its own beyond caches. Every figure it shows is recomputed from
    /// ProjectController and SceneController when a project is loaded or reloaded.
    /// </summary>
    public class SummaryScreenController : ScreenController
    {
        /// <summary>
        /// Density rule used by CheckDensityOfModels: no window of this many distance units
        /// measured from a model may hold more than ModelDensityTestCount models.
        /// </summary>
        private const float ModelDensityTestDistance = 500;
        private const int ModelDensityTestCount = 500;

        /// <summary>
        /// Thumbnail bounds in pixels: images whose shorter side is under the minimum are rejected,
        /// and images whose longer side is over the maximum are scaled down.
        /// </summary>
        private const int TextureMaximalSize = 4096;
        private const int TextureMinimalSize = 512;
        
        /// <summary>
        /// Token source of the load in progress, or null when none is running; a new load cancels
        /// the previous one through it.
        /// </summary>
        private CancellationTokenSource loadCts = null;

        private SummaryScreen screen;
        ARSummaryData summaryData;
        string imageDirPath;

        RemoteProjectsManager projectsManager;
        RemoteProjectData projectData;

        AppSettingsManager settingsManager;

        private readonly ARVideoController videoController;

        IFeatureFlagManager featureManager;
        
        private ARProjectController ProjectController { get; set; }
        /// <summary>
        /// Resolves through ProjectController on every access, so it reflects whatever scene that
        /// controller currently holds.
        /// </summary>
        private ARSceneControllerEditor SceneController => ProjectController.SceneController;
        
        public string ProjectId { get; private set; }
        public string ProjectName { get; private set; }
        public bool CloudSaveFileAvailable { get; private set; }
        public DateTime CloudSaveFileTimestamp { get; private set; }

        public string RouteName
        {
            get => summaryData.Title;
            // Equal values are ignored, so rebinding the same text causes neither a save nor an
            // analytics event.
            set
            {
                if (summaryData.Title == value)
                    return;
            
                summaryData.Title = value;
                ProjectController.SaveSummaryData(summaryData);
                
                this.Analytics.SendInteractionEventDelayedAsync("summary/name_edited").AsyncCall();
            }
        }
        
        public string RouteDescription
        {
            get => summaryData.Description;
            set
            {
                if (summaryData.Description == value)
                    return;
                
                summaryData.Description = value;
                ProjectController.SaveSummaryData(summaryData);
                
                this.Analytics.SendInteractionEventDelayedAsync("summary/description_edited").AsyncCall();
            }
        }
        
        public bool LeftHanded
        {
            get => summaryData.LeftHanded;
            // Unlike the text properties there is no equality check, so every assignment updates
            // the scene and writes the summary record.
            set
            {
                SceneController.LeftHanded = value;
                summaryData.LeftHanded = value;
                ProjectController.SaveSummaryData(summaryData);
            }
        }

        public float RouteDistance { get; private set; }
        public float RouteClimb { get; private set; }
        public int ModelsCount { get; private set; }
        public bool LaneDefined { get; private set; }
        public bool LightingDefined { get; private set; }
        /// <summary>
        /// Evaluated on each read, so the result follows the current name, thumbnail and admin flag
        /// without a refresh.
        /// </summary>
        public bool CanTryInRide => CanTryInRideCheck();
        public bool CanSubmit => CanSubmitCheck();
        public bool ModelsInLimits { get; private set; }

        public System.Collections.Generic.List<Climb> Climbs { get; private set; }
        public System.Collections.Generic.List<SegmentData> Segments { get; private set; }
        public System.Collections.Generic.List<SimplifiedGpsDataPoint> ProfilePointData { get; private set; }

        public Texture2D ThumbnailTexture { get; private set; }
        
        /// <summary>
        /// All three publish-related members read the remote project loaded last; before any load,
        /// projectData is null and they report not published.
        /// </summary>
        public bool PublishInfoAvailable => projectData?.PublishInfo != null;
        public string CloudSubmitTimeTimestamp => projectData?.PublishInfo?.PublishedAt;
        /// <summary>
        /// Thumbnails may be changed while the route is unpublished, or at any time by users
        /// holding the admin feature flag.
        /// </summary>
        public bool AllowThumbnailUpload => projectData?.PublishInfo == null || featureManager.GetBool(FeatureFlag.SydenorUgcAdmin);
        public bool IsRouteDeactivated => projectData?.IsDeactivated() == true;

        public int SegmentsCount => Segments?.Count ?? 0;
        /// <summary>
        /// Pattern match is false both for a null list and for an empty one.
        /// </summary>
        public bool HasSegments => Segments is { Count: > 0 };
        

        /// <summary>
        /// Wires the controller to the scene: it takes the ARProjectController from the object
        /// named "AR", or adds one when none is attached, and mutes scene sounds.
        /// </summary>
        public SummaryScreenController(SummaryScreen screen)
        {
            this.screen = screen;
            var arGo = GameObject.Find("AR");
            ProjectController = arGo.GetComponent<ARProjectController>() ?? arGo.AddComponent<ARProjectController>();

            projectsManager = IoC.Get<RemoteProjectsManager>();
            featureManager = IoC.Get<IFeatureFlagManager>();

            SceneController.SetSoundsActive(false);

            // Lets the projects manager tell the screen when a newer cloud save has been
            // downloaded, so the load button state can change.
            projectsManager.LatestCloudSaveDownloaded = screen.UpdateCloudLoadButtonStatus;

            videoController = UnityEngine.Object.FindAnyObjectByType<ARVideoController>();
        }

        /// <summary>
        /// Fire-and-forget entry point; progress and failures are reported through the callback,
        /// the log and the screen's error dialog.
        /// </summary>
        public void LoadProject(string projectId, Action<float> progressCallback)
        {
            LoadProjectAsync(projectId, progressCallback).AsyncCall();
        }

        /// <summary>
        /// Loads the project, then fills summaryData, projectData and the thumbnail, computes the
        /// screen figures, and finally stores climbs and segments in the summary record.
        /// </summary>
        private async Task LoadProjectAsync(string projectId, Action<float> progressCallback)
        {
            ProjectId = projectId;

            // Cancelling the previous source makes an earlier, still-running load stop at its next
            // token check instead of overwriting this one's results.
            if (loadCts != null)
            {
                loadCts.Cancel();
                loadCts.Dispose();
            }
            var cts = new CancellationTokenSource();
            loadCts = cts;

            try
            {
                // The false argument and the token are passed straight to the project controller;
                // cancellation surfaces as OperationCanceledException below.
                await ProjectController.Load(ProjectId, false, progressCallback, cts.Token);

                // Sanity check - data must be loaded, but a NRE may otherwise hide the real problem.
                summaryData = ProjectController.LoadSummaryData();
                imageDirPath = ProjectController.GetImageFilesDir();
                // A missing remote project is turned into an exception so it goes to the generic
                // handler and shows the error dialog.
                projectData = projectsManager.GetProject(ProjectId) ?? throw new ArgumentException($"Project with id {projectId} not found");
                
                // The default snapshot is only taken when no usable saved image exists.
                if (!TryLoadSavedThumbnail())
                    CreateAndDisplayDefaultThumbnail();

                // Must run before the next two lines, because it is what assigns Climbs and
                // Segments.
                InitScreen();
            
                // Converts scene climbs and valid segments to summary entries whose distances are
                // relative to the route start, then persists them.
                summaryData.Climbs  = Climbs.Select(c => CreateSummaryClimbData(c)).ToList();
                summaryData.Segments = Segments.Select(s => CreateSummarySegmentData(s)).ToList();
                ProjectController.SaveSummaryData(summaryData);
            }
            catch (OperationCanceledException)
            {
                ScreenController.Log.Info("Loading project cancelled.");
            }
            catch (Exception ex)
            {
                ScreenController.Log.Error($"Loading project failed: {ex.Message}");
                screen.ShowErrorOpeningProjectDialog();
            }
            finally
            {
                // The field is cleared only if it still points at this load's source; a newer load
                // may already have replaced it.
                cts.Dispose();
                if (loadCts == cts)
                    loadCts = null;
            }
        }

        /// <summary>
        /// Computes the displayed figures from the part of the GPS profile between the start and
        /// finish distances, then refreshes the screen.
        /// </summary>
        protected void InitScreen()
        {
            float beginning = SceneController.StartDistance;
            float ending = SceneController.FinishDistance;
            
            SimplifiedGpsDataPoint[] gpsDataPoints = ProjectController.ModifiedGpsData.SimplifiedData();
            // The filter keeps points whose distance is at least the start and below the finish,
            // so a point exactly at the finish is dropped.
            gpsDataPoints = gpsDataPoints
                .Where(x => x.Distance >= beginning && x.Distance < ending)
                .ToArray();

            // Fewer than two points is only logged; the climb loop below then never runs and the
            // climb stays 0.
            if (gpsDataPoints.Length < 2)
            {
                ScreenController.Log.Error("Not enough GPS points to calculate route distance and climb!");
            }
            
            // Total ascent sums only rises between neighbouring points: altitudes 10, 15, 12, 20
            // give 5 + 8 = 13, and the drop of 3 is ignored.
            float climb = 0;
            for (int i = 1; i < gpsDataPoints.Length; i++)
            {
                SimplifiedGpsDataPoint previous = gpsDataPoints[i - 1];
                SimplifiedGpsDataPoint current = gpsDataPoints[i];
                
                if (current.Altitude > previous.Altitude)
                {
                    climb += current.Altitude - previous.Altitude;
                }
            }

            ProjectName = ProjectController.ProjectName;
            // Distance is the span between start and finish, not the sum of point spacing; for
            // example, start 200 and finish 5200 give 5000.
            RouteDistance = ending - beginning;
            RouteClimb = climb;
            ModelsCount = SceneController.GetModels().Count();
            LaneDefined = SceneController.GetLaneWidthPoints().Any();
            // Lighting counts as defined only when both intensity and direction points exist.
            LightingDefined = SceneController.GetLightIntensityPoints().Any() && SceneController.GetLightDirectionPoints().Any();
            ModelsInLimits = CheckDensityOfModels();
            ProfilePointData = gpsDataPoints.ToList();
            CloudSaveFileAvailable = ProjectController.CloudSaveFileAvailable;
            CloudSaveFileTimestamp = ProjectController.CloudSaveFileTimestamp;
            // Null lists from the scene or segment controller are replaced by empty ones, so later
            // Select and Count calls work.
            Climbs = SceneController.Climbs ?? new System.Collections.Generic.List<Climb>();
            Segments = ARSegmentsController.Instance.GetValidSegments() ?? new System.Collections.Generic.List<SegmentData>();
            
            DisableStartFinishStepIfNeeded();
            
            screen.UpdateProjectData();
            screen.HideFullScreenLoading();
            screen.UpdateStates();
        }

        /// <summary>
        /// Shifts climb positions by the scene's start distance; a climb from 1200 to 1800 with
        /// start 200 becomes 1000 to 1600.
        /// </summary>
        private ARSummaryClimbData CreateSummaryClimbData(Climb climb)
        {
            float startOffset = SceneController.StartDistance;
            
            return new ARSummaryClimbData
            {
                StartPointDistanceMeters = (float)climb.StartDistance - startOffset,
                EndPointDistanceMeters = (float)climb.EndDistance - startOffset,
                DistanceMeters = (float)climb.DistanceMeters,
                ElevationMeters = (float)climb.ElevationGainMeters,
                AverageGrade = (float)climb.AverageGradePercent,
                ClimbCategory = climb.Category
            };
        }
        
        /// <summary>
        /// Same start-relative shift as for climbs; the name is the title-cased API type string of
        /// the segment.
        /// </summary>
        private ARSummarySegmentData CreateSummarySegmentData(SegmentData segment)
        {
            float startOffset = SceneController.StartDistance;

            return new ARSummarySegmentData
            {
                Name = SegmentData.ToApiType(segment.Type).ToTitleCase(),
                Type = SegmentData.ToApiType(segment.Type),
                StartPointDistanceMeters = segment.StartDistance - startOffset,
                EndPointDistanceMeters = segment.EndDistance - startOffset,
                DistanceMeters = segment.Length,
                ElevationMeters = segment.ElevationGain,
                AverageGrade = segment.AverageGrade,
                ClimbCategory = segment.ClimbCategory
            };
        }

        /// <summary>
        /// Returns false as soon as any model starts a window that holds too many models.
        /// </summary>
        private bool CheckDensityOfModels()
        {
            var models = SceneController.GetModels().ToList();
            for (int i = 0; i < models.Count; i++)
            {
                // The window for model i ends ModelDensityTestDistance past that model's own
                // distance.
                float end = SceneController.GetDistance(models[i].Frame) + ModelDensityTestDistance;
                
                int j = i + 1;
                // The post-increment in the condition advances j even on the model that ends the
                // loop. With models at 0, 100 and 600 and i = 0, end is 500 and j ends at 3. The
                // scan stops at the first later model in list order that lies past the window.
                while (j < models.Count && SceneController.GetDistance(models[j++].Frame) <= end) { }
                
                // With the traced example, j - 1 - i is 2; the result must exceed 500 to fail the
                // check.
                if (j - 1 - i > ModelDensityTestCount)
                    return false;
            }
            
            return true;
        }

        /// <summary>
        /// Starts a preview ride of the current edit: it saves the summary, writes the AR output
        /// file, trims the GPS data to the start and finish distances, and passes everything to
        /// PreviewStarter.
        /// </summary>
        public void TryInRide()
        {
            // The settings manager is fetched lazily on first use and cached.
            if(settingsManager == null)
            {
                settingsManager = IoC.Get<AppSettingsManager>() ?? throw new InvalidOperationException("AppSettingsManager cannot be initialized.");
            }

            // Preview needs a video that matches the stored quality preference; without one it
            // logs an error and returns with nothing saved.
            int preferredQuality = ARVideoController.GetPreferredQuality(settingsManager.Load().PreferredQuality);
            ProjectVideoSelection selection = projectsManager.GetVideoSelection(projectData.CloudId);
            RouteVideoData video = selection.GetVideoForPreferredQuality(preferredQuality);
            if (video == null)
            {
                ScreenController.Log.Error($"Cannot try in ride, project {projectData.CloudId} has no supported video.");
                return;
            }

            ProjectController.SaveSummaryData(summaryData);

            // The output file is written before the preview starts, and its path is handed to the
            // preview.
            var arFileFullPath = ProjectController.SaveOutputARFile(true);

            // Both values are scene distances of the start and finish frames; they are passed to
            // GpsUtils.TrimGpsData under the names offset and length.
            float offset = SceneController.GetDistance(SceneController.StartFrame);
            float length = SceneController.GetDistance(SceneController.FinishFrame);

            GpsData trimmedGpsData = GpsUtils.TrimGpsData(ProjectController.ModifiedGpsData, offset, length);
            Sydenor.Backend.Project.PreviewStarter.StartPreview(RouteName, RouteDescription, arFileFullPath, trimmedGpsData, selection.Generation, video);

            this.Analytics.SendInteractionEventAsync("summary/try_in_ride").AsyncCall();
        }

        /// <summary>
        /// Replaces the thumbnail with an image file; a missing path, a missing file or undecodable
        /// bytes show the warning dialog and change nothing.
        /// </summary>
        public void SetThumbnail(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            {
                screen.ShowThumbnailWarnDialog();
                return;
            }
            
            var imageBytes = File.ReadAllBytes(imagePath);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            var tex = new Texture2D(2, 2);
            if (!tex.LoadImage(imageBytes))
            {
                ScreenController.Log.Error("File at path " + imagePath + " failed to open!");
                screen.ShowThumbnailWarnDialog();
                return;
            }

            // The user image is saved under a fixed name, and the default snapshot file is deleted
            // afterwards.
            SaveThumbnail(tex, "thumbnail.png");
            DeleteDefaultThumbnail();
        }

        /// <summary>
        /// Validates and bounds the texture size, then stores it as ThumbnailTexture, writes it to
        /// disk and refreshes the screen. It is used for user images and auto snapshots alike.
        /// </summary>
        private void SaveThumbnail(Texture2D texture, string imageName)
        {
            // Analytics gets the original dimensions, before any rejection or scaling.
            this.Analytics.SendSummaryInsertThumbnailInteractionEventAsync(texture.width, texture.height).AsyncCall();

            // Shorter side under 512 rejects the image: 3000x400 fails here although its longer
            // side is large.
            if (Mathf.Min(texture.width, texture.height) < TextureMinimalSize)
            {
                ScreenController.Log.Error($"File size of the texture is too small - {texture.width}x{texture.height}");
                screen.ShowThumbnailWarnDialog();
                return;
            }
            
            ScreenController.Log.Warn($"File loaded - {texture.width}x{texture.height}");
            // Only the longer side triggers scaling: 6000x3000 exceeds 4096 and is passed to
            // ImageProcessor.ScaleDownImage.
            if (Mathf.Max(texture.width, texture.height) > TextureMaximalSize)
            {
                ImageProcessor.ScaleDownImage(texture, TextureMaximalSize);

                // Guards against scaling that leaves a zero-sized side, which would give an empty
                // thumbnail.
                if (Mathf.Min(texture.width, texture.height) < 1)
                {
                    ScreenController.Log.Error(
                        $"File size caused to shrink to 0 size texture to - {texture.width}x{texture.height}");
                    screen.ShowThumbnailWarnDialog();
                    return;
                }

                ScreenController.Log.Warn(
                    $"File has exceeding size and has been shrunk to - {texture.width}x{texture.height}");
            }

            // The property is set before writing, so the check in the snapshot coroutine sees a
            // thumbnail once one is stored.
            ThumbnailTexture = texture;
            SaveThumbnail(imageName, ThumbnailTexture);
            screen.UpdateProjectData();
        }

        /// <summary>
        /// Deletes the file named in the summary record, forgets the texture and redraws the
        /// thumbnail area. Submit and try-in-ride checks then fail for non-admins.
        /// </summary>
        public void ClearThumbnails()
        {
            DeleteThumbnail();
            ThumbnailTexture = null;
            screen.UpdateThumbnail();
        }

        /// <summary>
        /// Reports false with a null type when no remote project is loaded; otherwise it delegates
        /// to the project data.
        /// </summary>
        public bool TryGetRouteAccessType(out RouteAccessType? accessType)
        {
            accessType = null;

            if (projectData != null)
            {
                return projectData.TryGetRouteAccessType(out accessType);
            }
            
            return false;
        }
        
        public bool TryGetRouteSourceType(out RouteSourceType? sourceType)
        {
            sourceType = null;

            if (projectData != null)
            {
                return projectData.TryGetRouteSourceType(out sourceType);
            }
            
            return false;
        }
        
        public void OpenRouteDetailUrl()
        {
            if (PublishInfoAvailable)
            {
                Application.OpenURL(projectData.PublishInfo.RouteDetailUrl);
            }
        }
        
        /// <summary>
        /// Offers the opposite of the current access: private or protected routes get the
        /// make-public dialog, public ones the make-private dialog, and any other value shows
        /// nothing.
        /// </summary>
        public void ShowChangeRouteAccessDialog()
        {
            if (!TryGetRouteAccessType(out var accessType))
            {
                return;
            }
            
            if (accessType is RouteAccessType.Private or RouteAccessType.Protected)
            {
                screen.ShowMakeRoutePublicDialog();
            }
            else if (accessType is RouteAccessType.Public)
            {
                screen.ShowMakeRoutePrivateDialog();
            }
        }
        
        public async Task MakeRoutePrivateAsync(CancellationToken ct = default)
        {
            await ChangeRouteAccessAsync(RouteAccessType.Private, ct);
        }
        
        public async Task MakeRoutePublicAsync(CancellationToken ct = default)
        {
            await ChangeRouteAccessAsync(RouteAccessType.Public, ct);
        }

        /// <summary>
        /// Saves the summary locally, uploads the project and refreshes the cloud save status. A
        /// failure of either step shows a dialog instead of propagating.
        /// </summary>
        public async Task SaveOnCloud()
        {
            screen.ShowFullScreenLoading(Ugc.Get("summaryScreenRouteSavingToCloud"));
            
            try
            {
                ProjectController.SaveSummaryData(summaryData);
                await ProjectController.SaveOnCloud();

                CloudSaveFileAvailable = ProjectController.CloudSaveFileAvailable;
                CloudSaveFileTimestamp = ProjectController.CloudSaveFileTimestamp;
            }
            catch (Exception)
            {
                var dlg = SimpleDialog.Create(Ugc.Get("summaryScreenSaveToCloudFailDialog"), null, new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, "OK", screen.HideDialog));
                screen.ShowDialog(dlg);
            }
            
            // Reached on both success and failure, so the loading overlay is always removed.
            screen.HideFullScreenLoading();
        }

        public async Task TryDownloadLastCloudSave()
        {
            await projectsManager.DownloadLatestCloudSaveFile(ProjectController.LoadedProjectId);
        }

        /// <summary>
        /// Async void, so callers cannot await it or observe exceptions. The screen reload happens
        /// whether or not the cloud load succeeded, and the failure dialog follows it.
        /// </summary>
        public async void LoadFromCloud(Action<float> progressCallback)
        {
            // The id is read before loading so the screen can reload the same project afterwards.
            string projId = ProjectController.LoadedProjectId;
            
            screen.ShowFullScreenLoading(Ugc.Get("summaryScreenRouteLoadingFromCloud"));
            bool success = await ProjectController.LoadFromCloud(progressCallback);
            screen.LoadProject(projId, true);
            screen.HideFullScreenLoading();

            if (!success)
            {
                var dlg = SimpleDialog.Create(Ugc.Get("summaryScreenLoadFromCloudFailDialog"), null, new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, "OK", screen.HideDialog));
                screen.ShowDialog(dlg);
            }
        }

        /// <summary>
        /// Publishes the route with a progress overlay, then updates the local publish date and
        /// step states. The outcome is reported to analytics as the success flag.
        /// </summary>
        public async Task PublishRoute()
        {
            ProjectController.SaveSummaryData(summaryData);

            screen.ShowFullScreenLoading(Ugc.Get("summaryScreenPublishing"));

            bool inRideIsTested;
            try
            {
                // Progress fractions are shown as whole percents: 0.456 becomes Math.Round(45.6) =
                // 46, displayed as "46 %".
                await ProjectController.PublishRoute(x => screen.ShowFullScreenLoadingProgress($"{Math.Round(x * 100):0} %"));
                
                screen.HideFullScreenLoading();

                var dlg = SimpleDialog.Create(Ugc.Get("summaryScreenPublishSuccess"), null, new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, "OK", screen.HideDialog));
                screen.ShowDialog(dlg);
                
                if (PublishInfoAvailable)
                {
                    // The publish date is written into the loaded remote data from the local clock
                    // rather than re-fetched.
                    projectData.PublishInfo.PublishedAt = DateTime.Now.ToString();
                    screen.UpdatePublishedDate();
                }
                
                // This flag, sent to analytics below, is set only on a successful publish.
                inRideIsTested = true;
            
                screen.UpdateStates();
                DisableStartFinishStepIfNeeded();
            }
            catch
            {
                screen.HideFullScreenLoading();

                var dlg = SimpleDialog.Create(Ugc.Get("summaryScreenPublishFail"), null, new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, "OK", screen.HideDialog));
                screen.ShowDialog(dlg);

                inRideIsTested = false;
            }

            this.Analytics.SendSummarySubmitInteractionEventAsync(inRideIsTested).AsyncCall();
        }

        /// <summary>
        /// Loads the stored thumbnail named in the summary record. A missing name, the default
        /// snapshot name, a missing file or undecodable data all leave ThumbnailTexture null and
        /// return false.
        /// </summary>
        private bool TryLoadSavedThumbnail()
        {
            // A saved default snapshot is never reused; it is regenerated from the video each
            // time.
            if (string.IsNullOrEmpty(summaryData.ImageName) || summaryData.ImageName == "thumbnail_default.png")
            {
                ThumbnailTexture = null;
                return false;
            }

            string savedImagePath = Path.Combine(imageDirPath, summaryData.ImageName);
            if (!File.Exists(savedImagePath))
            {
                ThumbnailTexture = null;
                return false;
            }
            
            var imageBytes = File.ReadAllBytes(savedImagePath);
            var tex = new Texture2D(2, 2);
            if (!tex.LoadImage(imageBytes))
            {
                ScreenController.Log.Error("Failed to load saved route thumbnail " + savedImagePath);
                ThumbnailTexture = null;
                return false;
            }

            ThumbnailTexture = tex;

            return true;
        }

        /// <summary>
        /// Moves the scene to a frame near the route start, hides editing helpers and the video
        /// loading indicator, and schedules a coroutine. The coroutine grabs the frame as the
        /// default thumbnail and then restores the frame and the indicator.
        /// </summary>
        private void CreateAndDisplayDefaultThumbnail()
        {
            if(SceneController == null)
                return;

            // Remembered so the coroutine can return the view to where the user was.
            var frame = SceneController.CurrentFrame;
            // The target is the frame GetFrame returns for StartFrame with an offset of -8.
            SceneController.SetTargetFrame(SceneController.GetFrame(SceneController.StartFrame, -8f), true);

            MeshRenderer renderer = null;
            bool rendererWasEnabled = false;
            // Each lookup step may find nothing; the renderer is hidden only if the whole chain
            // exists, and its previous state is kept for restoring.
            if (videoController != null)
            {
                GameObject loadingIndicator = videoController.transform.Find("LoadingIndicator")?.gameObject;
                if (loadingIndicator != null)
                {
                    renderer = loadingIndicator.GetComponent<MeshRenderer>();
                    if (renderer != null)
                    {
                        rendererWasEnabled = renderer.enabled;
                        renderer.enabled = false;
                    }
                }
            }

            // Helpers, trajectory, rider, sounds and mask models are switched off so they do not
            // appear in the snapshot.
            SceneController.SetDistanceVisibilityHelperActive(false);
            SceneController.SetEditDistanceHelperActive(false);
            SceneController.SetWidthHelpersActive(false);
            SceneController.SetLightHelpersActive(false);
            SceneController.SetLaneRidersHelperActive(false);
            SceneController.SetSplitHelpersActive(false);
            SceneController.SetTrajectoryVisualizationActive(false, false, true, true, 0.1f);
            SceneController.SetRiderHelperActive(false);
            SceneController.SetSoundsActive(false);
            SceneController.ShowMaskModels = false;

            // Runs on the screen's MonoBehaviour, one step per rendered frame.
            IEnumerator TakeSnapshotWhenReady()
            {               
                float started = Time.time;
                // Waits until the video frame is ready, giving up after 7 seconds of game time and
                // taking the snapshot anyway.
                while (!SceneController.IsFrameReady)
                {
                    if (Time.time - started > 7)
                    {
                        ScreenController.Log.Warn("Timeout while waiting for video frame to become ready to take snapshot.");
                        break;
                    }
                    
                    yield return null;
                }
                
                // Two more frames pass after readiness, so the hidden helpers are also gone from
                // the rendered image.
                yield return null;
                yield return null;
            
                // A thumbnail loaded or picked while waiting is kept; the snapshot is taken only
                // if none exists.
                if (ThumbnailTexture == null)
                    SaveThumbnail(SceneController.TakeVideoSnapshot(), "thumbnail_default.png");
                
                SceneController.SetTargetFrame(frame, true);

                if (renderer != null)
                    renderer.enabled = rendererWasEnabled;
            }

            // The method returns before the snapshot is taken; the thumbnail appears later through
            // SaveThumbnail.
            screen.StartCoroutine(TakeSnapshotWhenReady());
        }

        /// <summary>
        /// Reloads the last requested project id; it does nothing before the first load.
        /// </summary>
        public void OnScreenReloaded(Action<float> progressCallback)
        {
            if (!string.IsNullOrEmpty(ProjectId))
            {
                LoadProjectAsync(ProjectId, progressCallback).AsyncCall();
            }
        }

        /// <summary>
        /// Changes access on the server using the route's source type, and on success patches the
        /// loaded publish info instead of fetching it again.
        /// </summary>
        private async Task ChangeRouteAccessAsync(RouteAccessType accessType, CancellationToken ct = default)
        {
            if (!TryGetRouteSourceType(out var sourceType))
            {
                return;
            }
            
            screen.ShowFullScreenLoading();
            
            // The source type is known to be present because TryGetRouteSourceType returned true
            // above.
            var success = await projectsManager.SetProjectAccessAsync(ProjectId, accessType, sourceType!.Value , ct);
            
            screen.HideFullScreenLoading();

            if (success)
            {
                // Don't reload remote project data but modify loaded object
                projectData.PublishInfo.Accessibility = accessType.GetApiString();
                // The screen is redrawn from the patched data, and then analytics records the new
                // access value.
                screen.UpdateProjectData();
                
                this.Analytics.SendSummaryAccessibilityInteractionEventAsync(accessType.ToAnalyticsValue()).AsyncCall();
            }
            else
            {
                screen.ShowChangeRouteAccessFailedDialog();
            }
        }

        /// <summary>
        /// Admin users may always submit; everyone else needs HasValidRouteParameters.
        /// </summary>
        private bool CanSubmitCheck()
        {
            if (featureManager.GetBool(FeatureFlag.SydenorUgcAdmin))
                return true;

            return HasValidRouteParameters();
        }

        private bool CanTryInRideCheck()
        {
            if (featureManager.GetBool(FeatureFlag.SydenorUgcAdmin))
                return true;

            return HasValidRouteParameters();
        }

        /// <summary>
        /// All conditions must hold: a non-blank name, lane widths, lighting, model density in
        /// limits, at least one segment and a thumbnail. RouteName is dereferenced, so this needs a
        /// loaded summary record.
        /// </summary>
        private bool HasValidRouteParameters() 
        {
            return 
                !string.IsNullOrEmpty(RouteName.Trim()) &&
                LaneDefined &&
                LightingDefined &&
                ModelsInLimits &&
                HasSegments &&
                ThumbnailTexture != null;
        }

        /// <summary>
        /// Creates the image directory if needed and writes the texture encoded at JPEG quality 80
        /// under the given name. It then records that name in the summary record and saves it.
        /// </summary>
        private void SaveThumbnail(string imageName, Texture2D texture)
        {
            string thumbnailDir = ProjectController.GetImageFilesDir();
            if (!Directory.Exists(thumbnailDir))
                Directory.CreateDirectory(thumbnailDir);

            File.WriteAllBytes(Path.Combine(thumbnailDir, imageName), texture.EncodeToJPG(80));
            
            summaryData.ImageName = imageName;
            ProjectController.SaveSummaryData(summaryData);
        }
        
        /// <summary>
        /// Removes only the automatically generated snapshot file; a missing file is ignored.
        /// </summary>
        private void DeleteDefaultThumbnail()
        {
            string defaultThumbnailDir = ProjectController.GetImageFilesDir();
            string defaultThumbnailPath = Path.Combine(defaultThumbnailDir, "thumbnail_default.png");
            if (File.Exists(defaultThumbnailPath))
                File.Delete(defaultThumbnailPath);
        }

        /// <summary>
        /// No recorded name means nothing to delete and no save; otherwise the file, if present, is
        /// removed and the name is cleared and persisted.
        /// </summary>
        private void DeleteThumbnail()
        {
            if (summaryData.ImageName == null)
                return;
            
            string thumbnailDir = ProjectController.GetImageFilesDir();
            string thumbnailPath = Path.Combine(thumbnailDir, summaryData.ImageName);
            if (File.Exists(thumbnailPath))
                File.Delete(thumbnailPath);
            
            summaryData.ImageName = null;
            ProjectController.SaveSummaryData(summaryData);
        }

        /// <summary>
        /// Locks the start and finish step once the project is published, unless the user holds the
        /// admin flag.
        /// </summary>
        private void DisableStartFinishStepIfNeeded()
        {
            if (ProjectController == null)
                return;

            // This local reads the project controller's data and hides the remote projectData
            // field within this method.
            var projectData = ProjectController.ProjectData;
            if (projectData == null)
                return;
            
            // Covers a publish made in this session that the stored project data may not reflect
            // yet.
            bool projectPublished = projectData.IsPublished() || ProjectController.IsJustPublished;
            bool shouldDisableStepForAdmin = featureManager.GetBool(FeatureFlag.SydenorUgcAdmin);
            bool shouldDisable = projectPublished && !shouldDisableStepForAdmin;
            if (shouldDisable)
            {
                screen.DisableStartFinishStep();
            }
        }
    }
}
