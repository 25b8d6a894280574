/*
 * Holds the import screen's state for one project and carries out its actions: loading the
 * project, importing video files, removing them and choosing the table sort. Every change ends in
 * PopulateFileList. It checks each stored video, builds ImportedFileItemData rows, sorts them by
 * currentSort, hands them to ImportScreen.Populate and hides the loading overlay. LoadProject must
 * run first, because most other methods read projectData without a null check. Imports run one
 * file at a time. Each error shows a dialog and waits for it to close before the next file, and
 * file states are checked again when the application regains focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.Project;
using Sydenor.Backend.Project.Analytics;
using Sydenor.Backend.Project.DataImport;
using Sydenor.Backend.Project.Model;
using Sydenor.Backend.Utils.IO;
using Sydenor.UI.Screens.Cutting;
using Sydenor.Utils;
using SydenorLib.Utils.Threading;
using Caliburn.Micro;
using Sydenor.Backend.Utils;
using System.IO;
using System.Threading.Tasks;
using Sydenor.Utils.GpsData;
using UnityEngine;
using Path = System.IO.Path;

namespace Sydenor.UI.Screens.Import
{
    public class ImportScreenController : ScreenController
    {
        private readonly ProjectsManager projectsManager;
        private readonly IProjectAnalyticsEventManager projectAnalyticsEventManager;
        private readonly ImportScreen screen;

        private LocalProjectData projectData;
        /// <summary>
        /// Starts as NameDesc, the enum's default value, until UpdateFileOrdering changes it.
        /// </summary>
        private ImportScreen.TableSort currentSort;
        /// <summary>
        /// File states from the last check; UpdateFileStates compares new results against them to
        /// decide whether to redraw.
        /// </summary>
        private List<VideoFileCheckResult> lastFileStates = new(); // Test if file state changes

        private const int FileCheckInterval = 1000; // In milliseconds

        public ImportScreenController(ImportScreen screen)
        {
            this.screen = screen;

            projectsManager = IoC.Get<ProjectsManager>();
            projectAnalyticsEventManager = IoC.Get<IProjectAnalyticsEventManager>();
        }

        /// <summary>
        /// Fetches the project by id, names the screen, draws the list and records a baseline of
        /// file states for later focus checks.
        /// </summary>
        public void LoadProject(int projectId)
        {
            projectData = projectsManager.GetLocalProject(projectId);

            // If no project is found, the overlay is hidden and an error dialog is shown.
            // projectData stays null, so OnScreenReloaded will not retry.
            if (projectData == null)
            {
                screen.HideFullScreenLoading();
                screen.ShowErrorOpeningProjectDialog();
                return;
            }

            screen.SetProjectName(projectData.Name);
            PopulateFileList();

            lastFileStates = GetFileStates();
            
            // Sent without awaiting; it does not hold up the screen.
            projectAnalyticsEventManager.SendProjectOpenedEventAsync(null, projectData.Name).AsyncCall();
        }

        public void OnApplicationFocus(bool focus)
        {
            if (focus)
                UpdateFileStates();
        }

        /// <summary>
        /// Does nothing until LoadProject has set projectData; after that it reloads the same
        /// project id from the manager.
        /// </summary>
        public void OnScreenReloaded()
        {
            if (projectData != null)
                LoadProject(projectData.Id);
        }

        /// <summary>
        /// Returns the folder of the most recently stored video, for example "C:\clips" for
        /// "C:\clips\ride.mp4". It returns null when there are no videos or the last path is empty.
        /// </summary>
        public string GetLastVideoPath()
        {
            if (projectData.VideoFiles == null || projectData.VideoFiles.Count == 0)
                return null;

            string path = projectData.VideoFiles[^1].VideoFilePath;

            if (string.IsNullOrEmpty(path))
                return null;

            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Fire-and-forget wrapper so UI callbacks can pass a plain synchronous method.
        /// </summary>
        public void AddFilesToProject(List<string> files)
        {
            AddFilesToProjectAsync(files).AsyncCall();
        }
        
        public void AddCustomVideoAndGpxToProject(string videoFilePath, string gpxFilePath)
        {
            AddCustomFilesAsync(videoFilePath, gpxFilePath).AsyncCall();
        }

        /// <summary>
        /// One video file might be one of three different types of files. 1. Final video, 2. Low res video 3. GoPro video (high res)
        /// </summary>
        /// <param name="videoFilePath">Path to video file.</param>
        /// <param name="gpxFilepath">Path to gpx file with same equirectangular format as MapDataService.SaveGPX() generates.</param>
        public async Task AddCustomFilesAsync(string videoFilePath, string gpxFilepath)
        {
            // Allowed only on a project with no videos. Otherwise the user gets a dialog and
            // nothing is imported.
            if (projectData.VideoFiles.Count > 0)
            {
                await ShowErrorImportDialog("You can add only one custom final video file.");
                return;
            }
            
            try
            {
                string gpsFileName = ProjectsManager.GetGpsFileNameFromVideoPath(videoFilePath);
                string gpsFilePath = projectsManager.GetGpsFilePath(projectData.Id, gpsFileName);
                
                string gyroFileName = ProjectsManager.GetGyroFileNameFromVideoPath(videoFilePath);
                string gyroFilePath = projectsManager.GetGyroFilePath(projectData.Id, gyroFileName);

                // Creates the folders for the project's GPS file before the file is written near
                // the end of the try.
                FilesystemUtils.EnsureDirsForFile(gpsFilePath);
                
                LocalProjectGpsFileData gpsFileData = new LocalProjectGpsFileData();
                // Reads the given GPX file and writes it out again, with the first point's time as
                // the start. With no points, Points[0] throws and the generic catch reports it.
                gpsFileData.LoadGpsFileData(gpxFilepath);
                string gpsString = GpsPointsToString.GenerateGPXWithAccuracy(gpsFileData.Points, gpsFileData.Points[0].Time, gpsFileName);
                
                // Only duration and frame count are taken from the video; GPS comes from the GPX
                // file, not from the video.
                GpsMetadataLoader videoMetadataLoader = VideoImport.ImportVideoWithoutGps(videoFilePath, null, gyroFilePath);

                LocalProjectVideoData videoData = new LocalProjectVideoData
                {
                    VideoFilePath = videoFilePath,
                    GpsFileName = gpsFileName,
                    GyroFileName = gyroFileName,
                    VideoFileHash = ProjectsManager.GetVideoFileHash(videoFilePath),
                    VideoDuration = videoMetadataLoader.VideoDuration.TotalSeconds,
                    VideoFrameCount = videoMetadataLoader.VideoFrameCount,
                    VideoStartTime = gpsFileData.FirstPoint?.Time ?? DateTimeOffset.MinValue
                };

                // The project is saved only after the GPS text is written, so a failed write skips
                // the save; AddVideoFile has already been called by then.
                projectsManager.AddVideoFile(projectData.Id, videoData);
                projectData.UsedCustomFiles = true;
                
                await File.WriteAllTextAsync(gpsFilePath, gpsString);
                projectsManager.SaveProject(projectData);
            }
            catch (DataImportException e)
            {
                // Returns to the main thread before logging and opening the dialog, since the
                // failure may have happened elsewhere.
                await Awaitable.MainThreadAsync();

                Log.Warn($"Video import failed: {videoFilePath}, message: {e.Message}");

                string message = I18n.Ugc.Get("importDialogImportErrorGeneric", videoFilePath);
                message += $"\n{e.Message}";
                await ShowErrorImportDialog(message);
            }
            catch (Exception e)
            {
                await Awaitable.MainThreadAsync();

                Log.Error($"Video import failed: {videoFilePath}, message: {e.Message}");

                string message = I18n.Ugc.Get("importDialogImportErrorGeneric", videoFilePath);
                message += $"\n{e.Message}";
                await ShowErrorImportDialog(message);
            }

            // Runs whether the import succeeded or failed, so the list and overlay are refreshed
            // either way.
            PopulateFileList();
        }

        public async Task AddFilesToProjectAsync(List<string> files)
        {
            // Reports how many files were offered, before any are checked.
            Analytics.SendInteractionEventAsync("add_files_to_project", "count", files.Count)
                .AsyncCall();
            
            // The overlay stays up for the whole batch and also blocks new drops; PopulateFileList
            // at the end hides it.
            screen.ShowFullScreenLoading();

            foreach (string file in files)
            {
                // A path already in the project is skipped with a dialog, and the loop waits for
                // that dialog to close before the next file.
                if (projectData.GetVideoFile(file) != null)
                {
                    await ShowErrorImportDialog(I18n.Ugc.Get("importDialogImportErrorAlreadyAdded", file));
                    continue;
                }

                string gpsFileName = ProjectsManager.GetGpsFileNameFromVideoPath(file);
                string gpsFilePath = projectsManager.GetGpsFilePath(projectData.Id, gpsFileName);
                
                string gyroFileName = ProjectsManager.GetGyroFileNameFromVideoPath(file);
                string gyroFilePath = projectsManager.GetGyroFilePath(projectData.Id, gyroFileName);

                try
                {
                    // The heavy import runs on a background thread; the project is changed only
                    // after returning to the main thread below.
                    await Awaitable.BackgroundThreadAsync();
                    GpsMetadataLoader loader = VideoImport.ImportVideoWithGpsAndImu(file, gpsFilePath, null, gyroFilePath, true);

                    LocalProjectGpsFileData gpsFileData = new LocalProjectGpsFileData();
                    gpsFileData.LoadGpsFileData(gpsFilePath);
                    
                    await Awaitable.MainThreadAsync();

                    LocalProjectVideoData videoData = new LocalProjectVideoData
                    {
                        VideoFilePath = file,
                        GpsFileName = gpsFileName,
                        GyroFileName = gyroFileName,
                        VideoFileHash = ProjectsManager.GetVideoFileHash(file),
                        VideoDuration = loader.VideoDuration.TotalSeconds,
                        VideoFrameCount = loader.VideoFrameCount,
                        VideoStartTime = gpsFileData.FirstPoint?.Time ?? DateTimeOffset.MinValue
                    };

                    // Each file is added and saved on its own, so files imported before a later
                    // failure stay in the project.
                    projectsManager.AddVideoFile(projectData.Id, videoData);
                    projectsManager.SaveProject(projectData);
                }
                catch (FileNotFoundException)
                {
                    // Each catch returns to the main thread first, because the exception may have
                    // been thrown on the background thread. The specific types come before
                    // Exception so they get their own messages.
                    await Awaitable.MainThreadAsync();

                    await ShowErrorImportDialog(I18n.Ugc.Get("importDialogImportErrorLocate", file));
                }
                catch (UnauthorizedAccessException e)
                {
                    await Awaitable.MainThreadAsync();

                    Log.Warn($"Video import failed: {file}, message: {e.Message}");

                    string message = I18n.Ugc.Get("importDialogImportErrorPermissions", file);
                    message += $"\n{e.Message}";
                    await ShowErrorImportDialog(message);
                }
                catch (DataImportException e)
                {
                    await Awaitable.MainThreadAsync();

                    Log.Warn($"Video import failed: {file}, message: {e.Message}");

                    string message = I18n.Ugc.Get("importDialogImportErrorGeneric", file);
                    message += $"\n{e.Message}";
                    await ShowErrorImportDialog(message);
                }
                catch (Exception e)
                {
                    await Awaitable.MainThreadAsync();

                    Log.Error($"Video import failed: {file}, message: {e.Message}");

                    string message = I18n.Ugc.Get("importDialogImportErrorGeneric", file);
                    message += $"\n{e.Message}";
                    await ShowErrorImportDialog(message);
                }
            }

            // Rebuilds the list once after the whole batch.
            PopulateFileList();
        }

        /// <summary>
        /// Turns the dialog into something awaitable. The screen completes the source when the
        /// dialog closes, and only then does this task finish.
        /// </summary>
        public async Task ShowErrorImportDialog(string message)
        {
            TaskCompletionSource<bool> cancelDialogCompletionSource = new();
            screen.ShowImportErrorDialog(message, cancelDialogCompletionSource);
            await cancelDialogCompletionSource.Task;
        }

        /// <summary>
        /// Finds the list index of the entry with this path and removes it by index.
        /// </summary>
        public void RemoveFile(string path)
        {
            int index = projectData.VideoFiles.IndexOf(projectData.GetVideoFile(path));
            projectsManager.RemoveVideoFile(projectData.Id, index);
            
            // Once the last video is gone, the custom-files flag is cleared.
            if (projectData.VideoFiles.Count == 0)
                projectData.UsedCustomFiles = false;
            
            projectsManager.SaveProject(projectData);
            PopulateFileList();
        }

        public void RemoveAllFiles()
        {
            // Works from the last index down. If removal shifts later entries down, every
            // remaining index still points at its intended entry.
            for (int i = projectData.VideoFiles.Count - 1; i >= 0; i--)
                projectsManager.RemoveVideoFile(projectData.Id, i);

            projectData.UsedCustomFiles = false;
            projectsManager.SaveProject(projectData);
            PopulateFileList();
        }

        public void ContinueToNextScreen()
        {
            // Opens the cutting screen and passes it this project's id.
            ScreensManager.Instance.PushScreen<CuttingScreen>().LoadProject(projectData.Id);
        }

        /// <summary>
        /// Rebuilds the rows from projectData and sends them to the screen sorted by currentSort;
        /// the last step hides the loading overlay.
        /// </summary>
        private void PopulateFileList()
        {
            List<ImportedFileItemData> videoItems = new();

            for (int i = 0; i < projectData.VideoFiles.Count; i++)
            {
                LocalProjectVideoData file = projectData.VideoFiles[i];
                
                string videoFile = file.VideoFilePath;
                TimeSpan length = TimeSpan.FromSeconds(file.VideoDuration);

                // These defaults are used when a check throws, so such a file shows as missing and
                // without a low-res copy.
                VideoFileCheckResult state = VideoFileCheckResult.VideoFileNotExist;
                bool hasLowRes = false;

                try
                {
                    state = projectsManager.CheckVideoFile(projectData.Id, i);
                
                    hasLowRes = GoProLowResMatch.TryFindLrvForMp4(videoFile, out string _);
                }
                catch (UnauthorizedAccessException)
                {
                    // A new source is passed that nobody awaits, so the loop does not wait for
                    // this dialog.
                    screen.ShowImportErrorDialog(I18n.Ugc.Get("importDialogImportErrorPermissions", videoFile), new TaskCompletionSource<bool>());
                }
                catch (Exception e)
                {
                    Log.Error($"Video import failed: {videoFile}, message: {e.Message}");
                }

                videoItems.Add(new ImportedFileItemData
                {
                    Path = videoFile,
                    Length = length,
                    Status = state,
                    HasLowRes = hasLowRes
                });
            }

            // GpsAsc/GpsDesc sort by the numeric order of VideoFileCheckResult. The VideoHi sorts
            // use a boolean key, so in ascending order files with a missing or changed video
            // (false) come first. The default branch is reached only by a value outside the ten
            // declared members.
            videoItems = currentSort switch
            {
                ImportScreen.TableSort.NameAsc => videoItems.OrderBy(f => Path.GetFileName(f.Path)).ToList(),
                ImportScreen.TableSort.NameDesc => videoItems.OrderByDescending(f => Path.GetFileName(f.Path)).ToList(),
                ImportScreen.TableSort.DurationAsc => videoItems.OrderBy(f => f.Length).ToList(),
                ImportScreen.TableSort.DurationDesc => videoItems.OrderByDescending(f => f.Length).ToList(),
                ImportScreen.TableSort.GpsAsc => videoItems.OrderBy(f => f.Status).ToList(),
                ImportScreen.TableSort.GpsDesc => videoItems.OrderByDescending(f => f.Status).ToList(),
                ImportScreen.TableSort.VideoHiAsc => videoItems.OrderBy(f => f.Status is not (VideoFileCheckResult.VideoFileNotExist or VideoFileCheckResult.VideoFileChanged)).ToList(),
                ImportScreen.TableSort.VideoHiDesc => videoItems.OrderByDescending(f => f.Status is not (VideoFileCheckResult.VideoFileNotExist or VideoFileCheckResult.VideoFileChanged)).ToList(),
                ImportScreen.TableSort.VideoLowAsc => videoItems.OrderBy(f => f.HasLowRes).ToList(),
                ImportScreen.TableSort.VideoLowDesc => videoItems.OrderByDescending(f => f.HasLowRes).ToList(),
                _ => videoItems.OrderByDescending(f => f.Length).ToList()
            };

            // Populate gets the same sort value so the matching header is marked.
            screen.Populate(videoItems, currentSort);
            // NOTE: This will hide the full screen loading
            screen.HideFullScreenLoading();
        }

        /// <summary>
        /// Picking a different sort applies it; picking the same one flips its direction. With
        /// currentSort at DurationDesc, a DurationDesc click gives DurationAsc, and the next
        /// DurationDesc click gives DurationDesc again.
        /// </summary>
        public void UpdateFileOrdering(ImportScreen.TableSort sort)
        {
            currentSort = sort != currentSort 
                ? sort 
                : InvertOrder(sort);

            PopulateFileList();
        }

        private ImportScreen.TableSort InvertOrder(ImportScreen.TableSort sort)
        {
            // Swaps Asc and Desc within each column; any undeclared value falls back to NameDesc.
            return sort switch
            {
                ImportScreen.TableSort.NameDesc => ImportScreen.TableSort.NameAsc,
                ImportScreen.TableSort.NameAsc => ImportScreen.TableSort.NameDesc,
                ImportScreen.TableSort.DurationDesc => ImportScreen.TableSort.DurationAsc,
                ImportScreen.TableSort.DurationAsc => ImportScreen.TableSort.DurationDesc,
                ImportScreen.TableSort.GpsDesc => ImportScreen.TableSort.GpsAsc,
                ImportScreen.TableSort.GpsAsc => ImportScreen.TableSort.GpsDesc,
                ImportScreen.TableSort.VideoHiDesc => ImportScreen.TableSort.VideoHiAsc,
                ImportScreen.TableSort.VideoHiAsc => ImportScreen.TableSort.VideoHiDesc,
                ImportScreen.TableSort.VideoLowDesc => ImportScreen.TableSort.VideoLowAsc,
                ImportScreen.TableSort.VideoLowAsc => ImportScreen.TableSort.VideoLowDesc,
                _ => ImportScreen.TableSort.NameDesc
            };
        }

        /// <summary>
        /// Runs on focus regain. It compares current file states with the stored ones and resets
        /// cut data if the manager reports any video as changed.
        /// </summary>
        private void UpdateFileStates()
        {
            // Do not post check if waiting on a long task
            if (screen.IsFullScreenLoadingVisible)
                return;

            List<VideoFileCheckResult> results = GetFileStates();

            // if one of the files has changed use reset cut data
            bool didAnyFileChange = projectsManager.CheckVideoFilesStateAny(projectData.Id, VideoFileCheckResult.VideoFileChanged);
            if (didAnyFileChange)
            {
                // Cut data is reset on every focus check in which any file still reports
                // VideoFileChanged, not only the first time.
                projectsManager.ResetCutData(projectData.Id);
            }

            // There might be some project video changes in a different file worth updating
            // This will also update the state of the video files if they are broken
            if (results.Count != lastFileStates.Count || !results.SequenceEqual(lastFileStates))
            {
                // Redraws only when the count or the order of states differs from the last check.
                PopulateFileList();
            }

            // Stored even without a redraw, so the next check compares against these results.
            lastFileStates = results;
        }

        /// <summary>
        /// Runs one CheckVideoFile per stored index, in list order. A null VideoFiles gives an
        /// empty list.
        /// </summary>
        private List<VideoFileCheckResult> GetFileStates()
        {
            return projectData.VideoFiles?.Select
                   ((_, i) =>
                        projectsManager.CheckVideoFile(projectData.Id, i)
                    ).ToList()
                   ?? new List<VideoFileCheckResult>();
        }
    }
}
