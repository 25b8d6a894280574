/*
 * Loads one AR editing project at a time into a Unity scene, builds the editing controller
 * components on its own GameObject, and keeps the scene state saved. Load saves and unloads any
 * open project, refreshes its cloud save file, creates the controllers in Prepare, then
 * LoadProjectDataAsync fetches the AR file, GPS track, visibility list, video selection and chunk
 * models and hands them to the scene controller. While a project is open, saveSceneTimestamp is
 * set and Update writes the serialized scene about every 30 seconds; Unload clears that timer and
 * destroys the controllers. The remaining methods read and write summary, GPS, height profile and
 * output data through RemoteProjectsManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using NLog;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Route;
using Sydenor.Backend.AR.Serialization;
using Sydenor.Backend.AR.Utils;
using Sydenor.Backend.Project.Analytics;
using Sydenor.Backend.Project.Remote;
using Sydenor.Backend.Project.Remote.Model;
using Sydenor.Backend.Segments;
using Sydenor.Backend.Settings;
using Sydenor.Backend.Video;
using Sydenor.UI.Analytics;
using SydenorLib.AR;
using SydenorLib.Logging;
using SydenorLib.Utils.Clocks;
using SydenorLib.Utils.Threading;
using UnityEngine;

namespace Sydenor.Backend.AR
{
    /// <summary>
    /// Every controller component is added to, and destroyed from, the same GameObject this
    /// component sits on.
    /// </summary>
    public class ARProjectController : MonoBehaviour
    {
        public const float MinSafeStartMargin = 10;
        public const float MinSafeFinishMargin = 10;

        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();

        // Services
        private AppSettingsManager settingsManager;
        /// <summary>
        /// Persistence goes through this manager under two keys: loadedProjectId for cloud saves,
        /// local chunks, output files and publishing, and projectData.CloudId for summary, GPS,
        /// scene and video data.
        /// </summary>
        private RemoteProjectsManager projectsManager;
        private RouteVideoManager routeVideoManager;
        private IUiAnalyticsManager analytics;
        private IProjectAnalyticsEventManager projectAnalyticsEventManager;

        // Project data
        public ARData ArData { get; private set; }
        private RemoteProjectData projectData;
        /// <summary>
        /// Without a loaded project these return the literal text "null", not a null reference.
        /// </summary>
        public string ProjectName => projectData?.Name ?? "null";
        public string CloudId => projectData?.CloudId ?? "null";
        public GpsData OriginalGpsData { get; private set; }
        public GpsData ModifiedGpsData { get; private set; }
        public ARRoute Route { get; private set; }
        public bool IsJustPublished { get; private set; }
        public RemoteProjectData ProjectData => projectData;
        /// <summary>
        /// Stays null when no visibility file exists or it fails to parse.
        /// </summary>
        public List<Vector2Int> WrongVisibilities { get; private set; }
        public int ReferenceCount { get; set; }
        
        // Scene components
        public ARScenePositionController ScenePositionController { get; private set; }
        public ARSceneControllerEditor SceneController { get; private set; }
        public ARModelsController ModelsController { get; private set; }
        public ARLaneWidthController LaneWidthController { get; private set; }
        public ARVisibilityController VisibilityController { get; private set; }
        public ARLightingController LightingController { get; private set; }
        public ARSplitsController SplitsController { get; private set; }
        public ARSegmentsController SegmentsController { get; private set; }

        // Autosave
        private string loadedProjectId;
        public string LoadedProjectId => loadedProjectId;
        /// <summary>
        /// Null means autosave is off. Set when a load completes and after every SaveScene; cleared
        /// by Unload.
        /// </summary>
        private TimeSpan? saveSceneTimestamp;

        // Behaviour

        private void Awake()
        {
            // Services come from the Caliburn.Micro IoC container in Awake, so they are in place
            // before any Load call.
            settingsManager = IoC.Get<AppSettingsManager>();
            projectsManager = IoC.Get<RemoteProjectsManager>();
            routeVideoManager = IoC.Get<RouteVideoManager>();
            analytics = IoC.Get<IUiAnalyticsManager>();
            projectAnalyticsEventManager = IoC.Get<IProjectAnalyticsEventManager>();
        }

        private void OnDestroy()
        {
            // A timestamp exists only between a finished load and Unload, so a scene is written
            // only when a project is actually open.
            if (saveSceneTimestamp.HasValue)
            {
                SaveScene();
            }
            Unload();
        }

        /// <summary>
        /// The whole project is re-read only when the id changes or forceReload is set. Exceptions
        /// from data loading and cancellation propagate to the caller.
        /// </summary>
        public async Task Load(string projectId, bool forceReload, Action<float> progressCallback, CancellationToken ct)
        {
            if (loadedProjectId == projectId && !forceReload)
            {
                Log.Info("Project already loaded!");
                return;
            }
            
            // The open project is saved before its controllers are destroyed, since SaveScene
            // needs SceneController to serialize.
            if (loadedProjectId != null)
            {
                SaveScene();
                Unload();
            }
            
            IsJustPublished = false;
            await projectsManager.DownloadLatestCloudSaveFile(projectId);
            // Demo projects with missing or empty scene data are restored from their cloud save
            // file before loading.
            if (projectsManager.IsDemo(projectId) && !projectsManager.SceneDataExistsAndAreNotEmpty(projectId))
                await projectsManager.ReloadCloudSaveFile(projectId);
            // Prepare only creates components that are missing, so after Unload it builds a fresh
            // set.
            Prepare();
            // Cleared before loading and set only at the end, so a failed load leaves no loaded id
            // and the next Load with the same id runs again instead of returning early.
            loadedProjectId = null;
            projectData = projectsManager.GetProject(projectId) ?? throw new ArgumentException($"Project with id {projectId} not found");
            await LoadProjectDataAsync(progressCallback, ct);
            // LoadSummaryData falls back to a new ARSummaryData when none is stored, so this never
            // reads from null.
            SceneController.LeftHanded = LoadSummaryData().LeftHanded;
            SegmentsController.UpdateHeightProfile();
            loadedProjectId = projectId;
            
            // Fire-and-forget: the analytics call is not awaited and its errors are ignored.
            projectAnalyticsEventManager.SendProjectOpenedEventAsync(projectData.CloudId, projectData.Name).AsyncCall(
                onError: null, 
                onFinished: null);

            // Autosave starts only after all data is in place.
            saveSceneTimestamp = Clock.Now;
        }

        /// <summary>
        /// Both use loadedProjectId, so they refer to the open project only after Load has
        /// finished.
        /// </summary>
        public bool CloudSaveFileAvailable => projectsManager.LatestCloudSaveFileExist(loadedProjectId);
        public DateTime CloudSaveFileTimestamp => projectsManager.GetCloudSaveFileTimestamp(loadedProjectId);

        /// <summary>
        /// Never returns null; a missing record becomes a new summary titled with the project name.
        /// </summary>
        public ARSummaryData LoadSummaryData()
        {
            var summaryData = projectsManager.LoadSummaryData(projectData.CloudId);
            if (summaryData == null)
            {
                summaryData = new ARSummaryData { Title = ProjectName };
            }
            return summaryData;
        }

        public void SaveSummaryData(ARSummaryData summaryData)
        {
            projectsManager.SaveSummaryData(projectData.CloudId, summaryData);
        }

        /// <summary>
        /// Can return null when no modified data is stored, which LoadProjectDataAsync uses to
        /// detect a project opened for the first time.
        /// </summary>
        public GpsData LoadModifiedGpsData()
        {
            GpsData modifiedGpsData = projectsManager.LoadModifiedGpsData(projectData.CloudId);

            // Add custom profiles - altitude points saved separately, but loaded together

            var customProfiles = projectsManager.LoadCustomHeightProfiles(projectData.CloudId);
            if (customProfiles != null)
            {
                modifiedGpsData.AddCustomProfiles(customProfiles);
            }
            
            return modifiedGpsData;
        }

        public void SaveModifiedGpsData(GpsData gpsData)
        {
            projectsManager.SaveModifiedGpsData(projectData.CloudId, gpsData);
        }

        public void UpdateGpsProfile(IEnumerable<SimplifiedGpsDataPoint> updatedPoints)
        {
            // NeedsUpdateClimbs is set before UpdateGpsProfile so the refresh also recomputes
            // climbs; the edited data is saved right after.
            ModifiedGpsData.UpdatePoints(updatedPoints);
            SceneController.NeedsUpdateClimbs = true;
            SceneController.UpdateGpsProfile();
            SaveModifiedGpsData(ModifiedGpsData);
        }

        /// <summary>
        /// Only the AdditionalAltitudes collection is written, not the full modified GPS data.
        /// </summary>
        public void AddCustomHeightProfile(string profileName, float[] updatedPoints)
        {
            ModifiedGpsData.AddCustomProfileWidthPlaceholders(profileName, updatedPoints);
            SaveCustomHeightProfiles(ModifiedGpsData);
        }

        public void RemoveCustomHeightProfile(string profileName)
        {
            ModifiedGpsData.RemoveCustomProfile(profileName);
            SaveCustomHeightProfiles(ModifiedGpsData);
        }

        private void SaveCustomHeightProfiles(GpsData gpsData)
        {
            projectsManager.SaveCustomHeightProfiles(projectData.CloudId, gpsData.AdditionalAltitudes);
        }

        public string GetImageFilesDir()
        {
            return projectsManager.GetImageFilesDir(projectData.CloudId);
        }

        /// <summary>
        /// Requires a loaded and initialized project; each missing piece throws
        /// NullReferenceException with its own message before any file is written.
        /// </summary>
        public string SaveOutputARFile(bool exportLocalChunkPaths = false)
        {
            if (ArData == null)
                throw new NullReferenceException("Project not loaded.");

            if (SceneController == null)
                throw new NullReferenceException("SceneController not created.");

            if (SceneController.VideoSync == null)
                throw new NullReferenceException("SceneController not initialized.");

            var summaryData = LoadSummaryData();
            if (summaryData == null)
                throw new NullReferenceException("Summary data not initialized.");

            var modifiedGpsData = LoadModifiedGpsData();
            if (modifiedGpsData == null)
                throw new NullReferenceException("Modified GPS data not initialized.");

            // Export frame must be corrected by start segment
            var frame = SceneController.Serialize();
            // The distance at StartFrame is passed as the offset used to shift the exported frame.
            var frameToDistance = SceneController.GetDistance(SceneController.StartFrame);
            var leftHanded = summaryData.LeftHanded;

            // Combines the stored AR data with the current serialized scene, the local chunks
            // directory, video sync and handedness. exportLocalChunkPaths is passed straight
            // through.
            var arData = ARDataHelperEditor.CreateARData(ArData, frame, projectsManager.GetLocalChunksDir(loadedProjectId), 
                SceneController.VideoSync, frameToDistance, leftHanded, exportLocalChunkPaths);

            return projectsManager.SaveOutputARFile(loadedProjectId, arData);
        }

        /// <summary>
        /// The scene is saved locally first so the upload includes the latest edits. The token
        /// created here can never be cancelled.
        /// </summary>
        public async Task SaveOnCloud()
        {
            SaveScene();
            await projectsManager.SaveProjectOnCloud(loadedProjectId, new CancellationToken());
        }

        /// <summary>
        /// Returns false and changes nothing when no cloud save exists. Otherwise the project is
        /// reloaded even if fetching the cloud file failed; the result only reports that failure.
        /// </summary>
        public async Task<bool> LoadFromCloud(Action<float> progressCallback)
        {
            if (!projectsManager.LatestCloudSaveFileExist(loadedProjectId))
                return false;
            
            var projId = loadedProjectId;
            // Unload runs first, so the SaveScene inside Load finds no SceneController and returns
            // without writing, and the cloud copy is not overwritten by local state.
            Unload();
            var success = true;
            try
            {
                await projectsManager.ReloadCloudSaveFile(projId);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to load project from cloud: {e.Message}.");
                success = false;
            }
            
            // forceReload is needed because the id is unchanged.
            await Load(projId, true, progressCallback, CancellationToken.None);
            return success;
        }
        
        /// <summary>
        /// IsJustPublished is set only after publishing completes; Load and Unload reset it.
        /// </summary>
        public async Task PublishRoute(Action<float> progressCallback)
        {
            SaveScene();
            await projectsManager.PublishProject(loadedProjectId, progressCallback, new CancellationToken());
            IsJustPublished = true;
        }

        // Autosave scene

        private void Update()
        {
            CheckAutoSaveScene();
        }

        /// <summary>
        /// Example: after a save at t=0, the first frame after t=30 s saves again, and SaveScene
        /// resets the timestamp for the next 30 s.
        /// </summary>
        private void CheckAutoSaveScene()
        {
            if (!saveSceneTimestamp.HasValue)
                return;
            
            var elapsed = Clock.SecondsSince(saveSceneTimestamp.Value);
            if (elapsed > 30)
            {
                SaveScene();
            }
        }

        // Create scene components

        private void Prepare()
        {
            if (SceneController == null)
            {
                SceneController = gameObject.AddComponent<ARSceneControllerEditor>();
                SceneController.Init(analytics);
            }
            if (ScenePositionController == null)
            {
                ScenePositionController = gameObject.AddComponent<ARScenePositionController>();
                ScenePositionController.Init(SceneController, analytics);
            }
            if (ModelsController == null)
            {
                ModelsController = gameObject.AddComponent<ARModelsController>();
                ModelsController.Init(SceneController, ScenePositionController, analytics);
            }
            if (LaneWidthController == null)
            {
                LaneWidthController = gameObject.AddComponent<ARLaneWidthController>(); 
                LaneWidthController.Init(SceneController, ScenePositionController, analytics);
            }
            if (VisibilityController == null)
            {
                VisibilityController = gameObject.AddComponent<ARVisibilityController>();
                VisibilityController.Init(SceneController, ScenePositionController, analytics);
            }
            if (LightingController == null)
            {
                LightingController = gameObject.AddComponent<ARLightingController>();
                LightingController.Init(SceneController, ScenePositionController, analytics);
            }
            if (SplitsController == null)
            {
                SplitsController = gameObject.AddComponent<ARSplitsController>(); 
                SplitsController.Init(SceneController, ScenePositionController, analytics);
            }
            if (SegmentsController == null)
            {
                SegmentsController = gameObject.AddComponent<ARSegmentsController>();
                SegmentsController.Init(this, analytics);
            }
        }
        
        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so references are nulled right
        /// away to let Prepare create new components. ArData, projectData and loadedProjectId are
        /// not cleared here. RouteTransformerManager.ClearAll is called on the class, not on this
        /// instance.
        /// </summary>
        private void Unload()
        {
            saveSceneTimestamp = null;
            RouteTransformerManager.ClearAll();

            IsJustPublished = false;

            if (SplitsController != null)
            {
                Destroy(SplitsController);
                SplitsController = null;
            }
            if (LightingController != null)
            {
                Destroy(LightingController);
                LightingController = null;
            }
            if (LaneWidthController != null)
            {
                Destroy(LaneWidthController);
                LaneWidthController = null;
            }
            if (VisibilityController != null)
            {
                Destroy(VisibilityController);
                VisibilityController = null;
            }
            if (ModelsController != null)
            {
                Destroy(ModelsController);
                ModelsController = null;
            }
            if (ScenePositionController != null)
            {
                Destroy(ScenePositionController);
                ScenePositionController = null;
            }
            if (SegmentsController != null)
            {
                Destroy(SegmentsController);
                SegmentsController = null;
            }
            if (SceneController != null)
            {
                Destroy(SceneController);
                SceneController = null;
            }
        }

        // Actually load project from memory

        private async Task LoadProjectDataAsync(Action<float> progressCallback, CancellationToken ct)
        {
            // Cancelled only in the general catch, so chunk loading, which is linked to it, stops
            // when another step such as video init fails.
            var exceptionCts = new CancellationTokenSource();

            try
            {
                // Each null result is turned into an exception, so the caller sees one failure
                // path.
                var arFilePath = await LoadARFileAsync(ct) ?? throw new Exception("Loading AR file failed.");
                ArData = await ParseARFileAsync(arFilePath, ct) ?? throw new Exception("Parsing AR file failed.");
                WrongVisibilities = await LoadWrongVisibilitiesAsync(ct);
                var gpsPath = await LoadGpsFileAsync(ct) ?? throw new Exception("Loading GPS file failed.");
                OriginalGpsData = GpsParser.ParseFromPath(gpsPath);

                ModifiedGpsData = LoadModifiedGpsData();
                // On first open the original track is cloned and saved, so edits always start from
                // a stored copy.
                if (ModifiedGpsData == null)
                {
                    ModifiedGpsData = OriginalGpsData.Clone();
                    SaveModifiedGpsData(ModifiedGpsData);
                }

                var videos = GetVideos(projectData.CloudId, out var preferredIndex);
                if (!videos.HasVideo)
                {
                    throw new Exception("Project has no supported video.");
                }

                // A non-negative index means a downloaded local video matched the selection; its
                // quality becomes the saved preference. Otherwise the index is picked from the
                // saved preference.
                if (preferredIndex >= 0)
                {
                    var downloadedQualityIndex = ARVideoController.GetPreferredQualityIndex(videos.Videos[preferredIndex].Quality);
                    if (downloadedQualityIndex >= 0)
                    {
                        settingsManager.Save(s =>
                        {
                            s.PreferredQuality = downloadedQualityIndex;
                        });
                    }
                }
                else
                {
                    var preferredQuality = ARVideoController.GetPreferredQuality(settingsManager.Load().PreferredQuality);
                    preferredIndex = videos.GetIndexForPreferredQuality(preferredQuality);
                }

                // Not awaited yet, so video init runs while the chunks load.
                var initVideoTask = SceneController.InitVideoAsync(videos, preferredIndex, ModifiedGpsData, ct);

                // Chunk loading fills 0 to 0.75 of the reported progress and scene init the rest.
                var progressRatio = 0.75f;
                var loadChunkTimestamp = Clock.Now;
                var progressUpdated = false;

                var loadChunksCts = CancellationTokenSource.CreateLinkedTokenSource(ct, exceptionCts.Token);
                var loadChunksTask = LoadChunkFilesAsync(ArData, p =>
                {
                    // Progress is reported only after more than 1 s of chunk loading, so fast
                    // loads report nothing here.
                    if (Clock.SecondsSince(loadChunkTimestamp) > 1)
                    {
                        progressCallback?.Invoke(progressRatio * p);
                        progressUpdated = true;
                    }
                }, loadChunksCts.Token);
                
                await initVideoTask;

                // A missing chunk file makes LoadChunkFilesAsync return null, which becomes an
                // exception here.
                var chunks = await loadChunksTask ?? throw new Exception("Loading chunk files failed.");
                // If chunks never reported progress, scene init spans the whole range. Example: at
                // p=0.5 it reports 0.875 with ratio 0.75, or 0.5 with ratio 0.
                if (!progressUpdated) 
                    progressRatio = 0f;

                var sceneData = projectsManager.LoadSceneData(projectData.CloudId);

                Route = new ARRoute(ArData.Route, 1);
                ModelsController.Route = Route;
                // The rider trajectory is filled in before the route reaches scene init.
                EnsureMainRiderPositions(Route);
                
                await SceneController.InitSceneAsync(Route, chunks, sceneData,
                    () => ScenePositionController.IsPlaying, p => progressCallback?.Invoke(progressRatio + (1 - progressRatio) * p), ct);

                // Last check, so a cancellation during scene init ends the load with
                // OperationCanceledException.
                ct.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                Log.Info("Loading project data cancelled.");
                throw;
            }
            catch (Exception e)
            {
                Log.Error("Project data failed to load: " + e.Message + "\n" + e.StackTrace);
                exceptionCts.Cancel();
                throw e;
            }
        }

        private async Task<string> LoadARFileAsync(CancellationToken ct)
        {
            var filePath = await projectsManager.GetARFileAsync(projectData.CloudId, ct);
            ct.ThrowIfCancellationRequested();
            return filePath;
        }

        private async Task<string> LoadGpsFileAsync(CancellationToken ct)
        {
            var filePath = await projectsManager.GetGpsFileAsync(projectData.CloudId, ct);
            ct.ThrowIfCancellationRequested();
            return filePath;
        }

        private async Task<string> LoadWrongVisibilitiesFileAsync(CancellationToken ct)
        {
            var filePath = await projectsManager.GetWrongVisibilitiesFileAsync(projectData.CloudId, ct);
            ct.ThrowIfCancellationRequested();
            return filePath;
        }

        /// <summary>
        /// Parsing runs on the thread pool, so the Unity main thread keeps running while a large
        /// file is read.
        /// </summary>
        private async Task<ARData> ParseARFileAsync(string arFilePath, CancellationToken ct)
        {
            ARData arData = null;
            
            await Task.Run(() =>
            {
                arData = ARData.LoadFromFile(arFilePath);
            }, ct);
            ct.ThrowIfCancellationRequested();
            return arData;
        }

        /// <summary>
        /// Any failure, including cancellation, is only logged and gives null, so the project still
        /// loads without the visibility list; later steps check the token again.
        /// </summary>
        private async Task<List<Vector2Int>> LoadWrongVisibilitiesAsync(CancellationToken ct)
        {
            try
            {
                var filePath = await LoadWrongVisibilitiesFileAsync(ct);
                if (filePath == null)
                    return null;
            
                return WrongVisibilitiesParser.ParseFromFile(filePath);
            }
            catch
            {
                Log.Warn("Loading wrong visibilities failed.");
                return null;
            }
        }
        
        /// <summary>
        /// Only chunk segment objects with a CustomUrl are loaded, one after another, each from the
        /// file CustomUrl + "_tex". One missing file returns null for the whole set. Example: with
        /// 4 chunks progress goes 0.25, 0.5, 0.75, 1; with none, no progress and an empty list.
        /// </summary>
        private async Task<List<ARModel>> LoadChunkFilesAsync(ARData arData, Action<float> progressCallback, CancellationToken ct)
        {
            var chunkObjects = arData.Objects.Where(o => o.CustomUrl != null && o.IsChunkSegment()).ToArray();
            var chunks = new List<ARModel>();

            foreach (var chunk in chunkObjects)
            {
                var chunkName = chunk.CustomUrl + "_tex";
                var filePath = await projectsManager.GetChunkFileAsync(projectData.CloudId, chunkName, ct);
                ct.ThrowIfCancellationRequested();
                if (filePath == null)
                {
                    Log.Warn($"Loading failed for chunk segment file {chunkName}.");
                    return null;
                }

                chunks.Add(new ARModel(chunk, filePath));
                progressCallback?.Invoke((float)chunks.Count / (float)chunkObjects.Length);
            }

            return chunks;
        }

        /// <summary>
        /// downloadedIndex stays -1 when no local video exists or its info is not in the selection.
        /// </summary>
        private ProjectVideoSelection GetVideos(string projectId, out int downloadedIndex)
        {
            var videoSelection = projectsManager.GetVideoSelection(projectId);

            downloadedIndex = -1;
            if (!routeVideoManager.ContainsVideoFile(projectId))
                return videoSelection;

            // If downloaded, replace with downloaded path
            downloadedIndex = videoSelection.IndexOf(routeVideoManager.GetVideoInfo(projectId));
            if (downloadedIndex < 0)
                return videoSelection;
            
            var downloadedVideo = videoSelection.Videos[downloadedIndex];
            // The list is copied and a new selection built with the same Generation; only the
            // matched entry's Url changes to the local file path.
            var videodata = videoSelection.Videos.ToList();
            videodata[downloadedIndex] = new RouteVideoData
            {
                Url = routeVideoManager.GetVideoFilePath(projectId),
                Quality = downloadedVideo.Quality,
                SizeBytes = downloadedVideo.SizeBytes,
                Fps = downloadedVideo.Fps,
                IsPreview = downloadedVideo.IsPreview,
                OpticalFlowMaxCodedMagnitude = downloadedVideo.OpticalFlowMaxCodedMagnitude
            };
            return new ProjectVideoSelection(videoSelection.Generation, videodata);
        }

        /// <summary>
        /// A no-op without a controller or project. Manual saves also reset the autosave timer, so
        /// the next autosave comes 30 s after the latest save of any kind.
        /// </summary>
        private void SaveScene()
        {
            if (SceneController == null || projectData == null)
                return;
            
            Log.Info($"Saving scene data...");
            var sceneData = SceneController.Serialize();
            projectsManager.SaveSceneData(projectData.CloudId, sceneData);

            saveSceneTimestamp = Clock.Now;
        }
        
        private void EnsureMainRiderPositions(ARRoute route)
        {
            // An existing trajectory is kept only when it has one point per camera position.
            if (route.MainRiderTrajectory != null 
                && route.MainRiderTrajectory.Length == route.CameraPositions.Length)
                return;
            
            // Each point is the camera position moved CameraHeight along the rotated up axis of
            // that frame's orientation. Example: camera at (0,2,0), identity rotation, height 1.5
            // gives (0,0.5,0).
            route.MainRiderTrajectory = route.CameraPositions.Select((x, i) =>
                x - route.TrajectoryOrientation[i] * Vector3.up * route.CameraHeight).ToArray();
        }
    }
}
