/*
 * Drives the projects list screen by merging local projects and cloud projects into one sorted
 * list of (Local, Remote) pairs and handing it to the screen. Most actions only set
 * projectsNeedRefresh. These are removing a project, aborting an upload, changing the sort and the
 * remote manager's update event. CheckProjectRefreshing, called repeatedly, then either asks the
 * remote manager to update every 15 minutes or rebuilds the list from the flag. It also opens
 * projects in the editing screens, pulls cloud saves, controls route video downloads through the
 * video manager and starts app updates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Sydenor.Backend;
using Sydenor.Backend.FeatureFlags;
using Sydenor.Backend.Project;
using Sydenor.Backend.Project.Model;
using Sydenor.Backend.Project.Remote;
using Sydenor.Backend.Project.Remote.Model;
using Sydenor.Backend.Settings;
using Sydenor.Backend.Updater;
using Sydenor.Backend.Video;
using Sydenor.UI.Analytics;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Screens.Import;
using Sydenor.UI.Screens.Projects;
using Sydenor.UI.Screens.StartFinish;
using Sydenor.UI.Screens.Summary;
using SydenorLib.Utils.Threading;

namespace Sydenor.UI.Screens.Login
{
    public class ProjectsScreenController : ScreenController
    {
        /// <summary>
        /// Member order is the sort key: ThenByDescending and OrderByDescending on GetStatus put
        /// Deleted (5) first and Local (0) last, so reordering members changes every status and
        /// tie-break ordering.
        /// </summary>
        private enum StatusSort
        {
            Local,
            Uploading,
            Uploaded,
            Processing,
            RemoteReady,
            Deleted,
        }
        /// <summary>
        /// Because lastRefreshTimestamp starts at DateTime.MinValue, the first
        /// CheckProjectRefreshing call always takes the remote-update branch.
        /// </summary>
        private readonly TimeSpan projectRefreshPeriod = TimeSpan.FromMinutes(15);

        private const ProjectsScreen.TableSort DefaultSort = ProjectsScreen.TableSort.DateDesc;

        /// <summary>
        /// Clicking a column compares against this value to decide between switching sort and
        /// flipping direction.
        /// </summary>
        private ProjectsScreen.TableSort currentSort = DefaultSort;

        // We always remember the date sorting ordering.
        // This allows the statuses to be sorted by date like Steam's downloads screen does.
        private ProjectsScreen.TableSort lastDateSort = DefaultSort;
        /// <summary>
        /// Also reset after each local rebuild, so frequent local refreshes push the next remote
        /// update 15 minutes further out.
        /// </summary>
        private DateTime            lastRefreshTimestamp = DateTime.MinValue;

        private readonly ProjectsScreen                      screen;
        private readonly RouteVideoManager                   videoManager;
        private readonly AppVersionManager                   updater;
        private readonly IUiAnalyticsManager                 uiAnalyticsManager;
        private readonly IFeatureFlagManager                 featureManager;
        /// <summary>
        /// Dirty flag consumed by CheckProjectRefreshing; setting it defers the list rebuild
        /// instead of doing it inline.
        /// </summary>
        private          bool                                projectsNeedRefresh;
        public           ProjectsManager                     LocalManager  { get; private set; }
        public           RemoteProjectsManager               RemoteManager { get; private set; }

        public ProjectsScreenController(ProjectsScreen screen)
        {
            this.screen      = screen;
            // All collaborators are resolved from the Caliburn.Micro IoC container once, at
            // construction.
            LocalManager     = Caliburn.Micro.IoC.Get<ProjectsManager>();
            RemoteManager    = Caliburn.Micro.IoC.Get<RemoteProjectsManager>();
            videoManager     = Caliburn.Micro.IoC.Get<RouteVideoManager>();
            updater          = Caliburn.Micro.IoC.Get<AppVersionManager>();
            uiAnalyticsManager = Caliburn.Micro.IoC.Get<IUiAnalyticsManager>();
            featureManager    = Caliburn.Micro.IoC.Get<IFeatureFlagManager>();
            // The event only marks the list dirty; the rebuild happens on a later
            // CheckProjectRefreshing call.
            RemoteManager.RemoteProjectUpdated+= () => projectsNeedRefresh = true;
        }
        
        /// <summary>
        /// Builds the list at once and also sets the flag. Since the first check takes the remote
        /// branch, which leaves the flag set, the flagged rebuild, including outdated-video
        /// cleanup, happens on a later check.
        /// </summary>
        public void InitScreen()
        {
            screen.SetVersion("v" + AppConfig.Version);
            ReorderProjects();
            projectsNeedRefresh = true;
            CheckShowUpdateAvailableDialog();
        }
        
        /// <summary>
        /// Rebuilds immediately rather than through the flag, so the new row is present before the
        /// id is returned.
        /// </summary>
        public int CreateLocalProject(string projectName)
        {
            var project = LocalManager.CreateProject(projectName);
            ReorderProjects();
            return project.Id;
        }
        
        /// <summary>
        /// Accepts a LocalProjectData or RemoteProjectData; any other object only sets the refresh
        /// flag. A local project with a CloudId is swapped for its remote record, so the second
        /// block also removes the cloud copy; if that lookup yields no RemoteProjectData, only the
        /// local copy goes.
        /// </summary>
        public void RemoveProject(object project)
        {
            if (project is LocalProjectData local)
            {
                LocalManager.RemoveLocalProject(local.Id);
                if (!string.IsNullOrEmpty(local.CloudId))
                    project = RemoteManager.GetProject(local.CloudId); // so it removes remote project below
                
                uiAnalyticsManager.SendRemoveProjectInteractionEventAsync(local.Id.ToString(), false).AsyncCall();
            }

            if (project is RemoteProjectData remote)
            {
                RemoteManager.RemoveProject(remote.CloudId);
                uiAnalyticsManager.SendRemoveProjectInteractionEventAsync(remote.CloudId, true).AsyncCall();
            }
            
            projectsNeedRefresh = true;
        }

        /// <summary>
        /// The analytics event is fired without awaiting, before the abort itself.
        /// </summary>
        public void AbortUpload(int projectId)
        {
            uiAnalyticsManager.SendUploadAbortedInteractionEventAsync(projectId.ToString()).AsyncCall(); 
            LocalManager.AbortUpload(projectId);
            projectsNeedRefresh = true;
        }
        
        /// <summary>
        /// A different sort is taken as is; the same sort again flips direction, e.g. NameAsc while
        /// NameAsc is current becomes NameDesc.
        /// </summary>
        public void UpdateFileOrdering(ProjectsScreen.TableSort sort)
        {
            currentSort = sort != currentSort ? sort : InvertOrder(sort);
            projectsNeedRefresh = true;
        }
        
        public void Logout()
        {
            UIController.Instance.Logout();
        }

        /// <summary>
        /// The branches are exclusive: the remote-update branch leaves projectsNeedRefresh set, so
        /// a pending rebuild runs on a following call.
        /// </summary>
        public void CheckProjectRefreshing()
        {
            // refresh projects in real time on projects screen
            if (DateTime.UtcNow.Subtract(lastRefreshTimestamp) > projectRefreshPeriod)
            {
                RemoteManager.UpdateRemoteProjects();
                lastRefreshTimestamp = DateTime.UtcNow;
            }
            else if (projectsNeedRefresh)
            {
                projectsNeedRefresh = false;
                lastRefreshTimestamp = DateTime.UtcNow;
                DeleteOutdatedVideos();
                ReorderProjects();
            }
        }

        public void OpenLocalProject(LocalProjectData project)
        {
            // The import screen is pushed and loaded before the project is saved.
            var screen = ScreensManager.Instance.PushScreen<ImportScreen>();
            screen.LoadProject(project.Id);
            LocalManager.SaveProject(project);
        }

        public void OpenRemoteProject(RemoteProjectData project)
        {
            // Published projects open in SegmentsScreen unless the UGC admin flag is on; all other
            // projects, and published ones for admins, open in StartFinishScreen.
            var screen = project.IsPublished() && !featureManager.GetBool(FeatureFlag.SydenorUgcAdmin)
                ? (EditRouteScreenBase) ScreensManager.Instance.PushScreen<SegmentsScreen>()
                : ScreensManager.Instance.PushScreen<StartFinishScreen>();
                
            screen.LoadProject(project.CloudId, forceReload: true);
            RemoteManager.SetUpdateDateToNow(project.CloudId);
        }

        /// <summary>
        /// Builds one row per project. A remote project that is still uploading shows as its local
        /// row, and a finished upload shows as its remote row. The rows are then ordered by
        /// currentSort and handed to the screen.
        /// </summary>
        public void ReorderProjects()
        {
            var locals  = LocalManager.GetAllLocalProjects().ToList();
            var remotes = RemoteManager.GetAllRemoteProjects().ToList();
            
            // Remove deleted but already local
            remotes.Where(remote => 
                remote.GetStatus() == RemoteProjectDataStatus.Deleted &&
                locals.Find(local => local.CloudId == remote.CloudId) != null).ToList().ForEach(remote => remotes.Remove(remote));
            
            // reconcile local and remote projects
            for (int iRemote = 0; iRemote < remotes.Count; iRemote++)
            {
                // Local and remote records are matched by CloudId.
                var localProject = locals.FirstOrDefault(x => x.CloudId == remotes[iRemote].CloudId);
                if (localProject != null && !localProject.UploadFinished) // project is being uploaded
                {
                    // Upload still running: the remote row is dropped so the local row carries the
                    // upload state. The decrement makes the loop revisit this index, which now
                    // holds the element that followed, so nothing is skipped.
                    remotes.RemoveAt(iRemote--); // remove remote project
                }
                else if (localProject != null && localProject.UploadFinished) // project has been uploaded
                {
                    // Upload finished: the local row is dropped and the remote record represents
                    // the project.
                    locals.Remove(localProject); // remove local project
                }
            }
            
            // Each pair has exactly one side set. Union rather than Concat also drops any pair
            // repeated with the same references.
            var schema = locals
                            .Select(x => ( Local: x, Remote: (RemoteProjectData) null ))
                            .Union(remotes.Select(x => ( Local: (LocalProjectData) null, Remote: x) )).ToList();

            switch (currentSort)
            {
                case ProjectsScreen.TableSort.NameAsc:
                    // List.Sort is unstable, so equal names may swap between rebuilds; ordinal
                    // comparison puts uppercase before lowercase.
                    schema.Sort((x, y) => string.Compare(Name(x), Name(y), StringComparison.Ordinal));
                    break;
                case ProjectsScreen.TableSort.NameDesc:
                    schema.Sort((x, y) => string.Compare(Name(y), Name(x), StringComparison.Ordinal));
                    break;
                case ProjectsScreen.TableSort.DateAsc:
                    schema = schema.OrderBy(x => UpdateDate(x))
                                   .ThenByDescending(x => GetStatus(x)).ToList();
                    // Date and video-size sorts break ties by status, highest StatusSort first.
                    lastDateSort = currentSort;
                    break;
                case ProjectsScreen.TableSort.DateDesc:
                    schema = schema.OrderByDescending(x => UpdateDate(x))
                                   .ThenByDescending(x => GetStatus(x)).ToList();
                    lastDateSort = currentSort;
                    break;
                case ProjectsScreen.TableSort.VideoSizeAsc:
                    schema = schema.OrderBy(x => VideoSize(x))
                                   .ThenByDescending(x => GetStatus(x)).ToList();
                    // Video-size sorts also overwrite lastDateSort, so a later status sort orders
                    // its dates ascending because lastDateSort is no longer DateDesc.
                    lastDateSort = currentSort;
                    break;
                case ProjectsScreen.TableSort.VideoSizeDesc:
                    schema = schema.OrderByDescending(x => VideoSize(x))
                                   .ThenByDescending(x => GetStatus(x)).ToList();
                    lastDateSort = currentSort;
                    break;
                case ProjectsScreen.TableSort.StatusAsc:
                    // Ascending status means highest enum value first (Deleted down to Local).
                    // Ties follow the last date direction, which name sorts leave unchanged.
                    var byStatusAsc = schema.OrderByDescending(x => GetStatus(x));
                    schema = (lastDateSort == ProjectsScreen.TableSort.DateDesc
                                  ? byStatusAsc.ThenByDescending(x => UpdateDate(x))
                                  : byStatusAsc.ThenBy(x => UpdateDate(x))).ToList();
                    break;
                case ProjectsScreen.TableSort.StatusDesc:
                    // Descending status is the reverse, Local first, with the same date tie-break.
                    var byStatusDesc = schema.OrderBy(x => GetStatus(x));
                    schema = (lastDateSort == ProjectsScreen.TableSort.DateDesc
                                  ? byStatusDesc.ThenByDescending(x => UpdateDate(x))
                                  : byStatusDesc.ThenBy(x => UpdateDate(x))).ToList();
                    break;
            }

            // The local name wins when both could apply; the remote is used only for remote-only
            // rows.
            static string Name((LocalProjectData Local, RemoteProjectData Remote) x) => x.Local?.Name ?? x.Remote.Name; 

            // A remote date string without an offset is read as UTC and normalised to UTC; an
            // unparseable string makes Parse throw.
            static DateTimeOffset UpdateDate((LocalProjectData Local, RemoteProjectData Remote) x) =>
                x.Local?.UpdatedAt ?? DateTimeOffset.Parse(x.Remote.UpdatedAt, CultureInfo.InvariantCulture,
                                                           DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            
            // The first matching arm wins. A local row whose upload finished sorts as Uploaded.
            // Failed remote projects group with Processing, and Created or DataUploading group
            // with Uploading. Any other remote status throws, which name sorts avoid because they
            // never evaluate status.
            StatusSort GetStatus((LocalProjectData Local, RemoteProjectData Remote) x) => x switch
            {
                {Local: {UploadFinished: true}}                                                                           => StatusSort.Uploaded,
                {Local: not null} when LocalManager.IsProjectUploading(x.Local.Id)                                        => StatusSort.Uploading,
                {Local: not null}                                                                                         => StatusSort.Local,
                {Remote: not null} when x.Remote.GetStatus() == RemoteProjectDataStatus.Deleted                            => StatusSort.Deleted,
                {Remote: not null} when x.Remote.GetStatus() is RemoteProjectDataStatus.Success or RemoteProjectDataStatus.Published  => StatusSort.RemoteReady,
                {Remote: not null} when x.Remote.GetStatus() is RemoteProjectDataStatus.ReadyForProcessing or RemoteProjectDataStatus.Processing or RemoteProjectDataStatus.Failed => StatusSort.Processing,
                {Remote: not null} when x.Remote.GetStatus() is RemoteProjectDataStatus.Created or RemoteProjectDataStatus.DataUploading => StatusSort.Uploading,
                _ => throw new ArgumentException($"Unknown project status for project {(x.Remote == null ? "local" : "remote")} \"{Name(x)}\"")
            };

            // Local rows count as 0 bytes; remote rows use the downloaded video's size, or 0 when
            // none exists.
            long VideoSize((LocalProjectData Local, RemoteProjectData Remote) x) => x.Local != null ? 0 : GetVideoSize(x.Remote.CloudId);
                
            // The sort is passed along with the rows so the screen can reflect the active
            // ordering.
            screen.SetProjects(schema, currentSort);
        }

        ProjectsScreen.TableSort InvertOrder(ProjectsScreen.TableSort sort)
        {
            // Maps each sort to its opposite direction; an unknown value falls back to NameDesc.
            return sort switch
            {
                ProjectsScreen.TableSort.NameDesc => ProjectsScreen.TableSort.NameAsc,
                ProjectsScreen.TableSort.NameAsc => ProjectsScreen.TableSort.NameDesc,
                ProjectsScreen.TableSort.DateAsc => ProjectsScreen.TableSort.DateDesc,
                ProjectsScreen.TableSort.DateDesc => ProjectsScreen.TableSort.DateAsc,
                ProjectsScreen.TableSort.StatusAsc => ProjectsScreen.TableSort.StatusDesc,
                ProjectsScreen.TableSort.StatusDesc => ProjectsScreen.TableSort.StatusAsc,
                ProjectsScreen.TableSort.VideoSizeAsc => ProjectsScreen.TableSort.VideoSizeDesc,
                ProjectsScreen.TableSort.VideoSizeDesc => ProjectsScreen.TableSort.VideoSizeAsc,
                _ => ProjectsScreen.TableSort.NameDesc,
            };
        }

        /// <summary>
        /// Runs two independent steps. The download runs even if the reload failed, and either
        /// failure only clears success. The loader stays up across both awaits, the list is
        /// rebuilt, and then one error dialog is shown.
        /// </summary>
        public async Task DownloadRoute(string projectId)
        {
            var success = true;
            try
            {
                screen.ShowFullScreenLoading(I18n.Ugc.Get("summaryScreenRouteLoadingFromCloud"));
                await RemoteManager.ReloadCloudSaveFile(projectId);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to load project from cloud: {e.Message}.");   
                success = false;
            }
            
            try
            {
                await RemoteManager.DownloadLatestCloudSaveFile(projectId);
                // Runs only when the download did not throw.
                RemoteManager.SetUpdateDateToNow(projectId);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to load project from cloud: {e.Message}.");
                success = false;
            }

            screen.HideFullScreenLoading();
            ReorderProjects();
            
            if (!success)
            {
                var errorDialog = SimpleDialog.Create(
                    I18n.Ugc.Get("summaryScreenLoadFromCloudFailDialog"),
                    null,
                    new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, "OK", screen.HideDialog)
                );
                screen.ShowDialog(errorDialog);
            }
        }

        public bool StartVideoDownload(string projectId)
        {
            // Only the lowest-quality video of the selection is downloaded, tagged with the
            // selection's generation.
            var selection = RemoteManager.GetVideoSelection(projectId);
            if (selection.LowestQualityVideo == null)
            {
                Log.Warn($"No video to download for project {projectId}.");
                return false;
            }

            return videoManager.StartVideoDownloadAsync(projectId, selection.LowestQualityVideo, selection.Generation);
        }

        public void CancelVideoDownload(string projectId)
        {
            // The partial file is deleted after cancelling, so a later start begins from nothing.
            videoManager.CancelVideoDownload(projectId);
            videoManager.DeleteVideo(projectId);
        }

        public void DeleteVideo(string projectId)
        {
            videoManager.DeleteVideo(projectId);
        }

        public void PauseVideoDownload(string projectId)
        {
            videoManager.PauseVideoDownload(projectId);
        }

        public bool ResumeVideoDownload(string projectId)
        {
            // Only Paused or Failed downloads resume; any other status returns false without
            // action.
            return (videoManager.GetVideoDownloadStatus(projectId)) switch
            {
                RouteVideoDownloadStatus.Paused or RouteVideoDownloadStatus.Failed => ResumeDownload(),
                _ => false
            };

            bool ResumeDownload()
            {
                var localVideoInfo = videoManager.GetVideoInfo(projectId);
                var selection = RemoteManager.GetVideoSelection(projectId);
                var index = selection.IndexOf(localVideoInfo);
                // If the remote selection has videos but the local one is absent from it, or its
                // URL at the matched index differs, the local file is deleted and a fresh download
                // starts. With no remote video, the existing download is resumed.
                if (selection.HasVideo && (index < 0 || selection.Videos[index].Url != localVideoInfo.Url))
                {
                    Log.Info($"Video of project {projectId} has changed, restarting video download.");
                    videoManager.DeleteVideo(projectId);
                    return StartVideoDownload(projectId);
                }

                return videoManager.ResumeVideoDownloadAsync(projectId);
            }
        }

        private void DeleteOutdatedVideos()
        {
            // Runs only from the flagged rebuild path. A local video is deleted when the selection
            // has videos but none matches it; an empty selection keeps the file.
            foreach (var localVideoInfo in videoManager.GetVideoInfos())
            {
                var selection = RemoteManager.GetVideoSelection(localVideoInfo.ProjectId);
                if (selection.HasVideo && selection.IndexOf(localVideoInfo) < 0)
                {
                    videoManager.DeleteVideo(localVideoInfo.ProjectId);
                }
            }
        }

        public RouteVideoDownloadStatus GetVideoDownloadStatus(string projectId)
        {
            return videoManager.GetVideoDownloadStatus(projectId);
        }

        public RouteVideoDownloadProgress GetVideoDownloadProgress(string projectId)
        {
            return videoManager.GetVideoDownloadProgress(projectId);
        }

        public long GetVideoSize(string projectId)
        {
            var video = videoManager.GetVideoInfo(projectId);
            // No local video counts as 0 bytes, which VideoSize also relies on.
            return video != null ? video.Size : 0;
        }

        public void UpdateApp()
        {
            // Reuses one AppUpdater on the screen's game object, so Init and its failure callback
            // are set only when the component is first added.
            AppUpdater updater = screen.gameObject.GetComponent<AppUpdater>();
            if (updater == null)
            {
                updater = screen.gameObject.AddComponent<AppUpdater>();
                updater.Init(screen.ShowDownloadInstallerFailedDialog);
            }
            updater.UpdateApp();
        }
        
        private void CheckShowUpdateAvailableDialog()
        {
            // Clearing the UIController flag after showing makes the dialog appear once, not on
            // every InitScreen.
            if (updater.IsNewVersionAvailable && UIController.Instance.AllowShowingUpdateAvailableDialog)
            {
                screen.ShowUpdateAvailableDialog();
                UIController.Instance.AllowShowingUpdateAvailableDialog = false;
            }
        }

        public void AddDummyProjects(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return;

            // Each non-empty line is "name[,destinations]", e.g. "Alpha, Beta" gives Alpha→Beta
            // and "Gamma" gives Gamma→Gamma; fields are trimmed and any beyond the second are
            // ignored.
            var payload = input.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var dummies = new Dictionary<string, string>();
            foreach (var p in payload)
            {
                var split = p.Split(',').Select(p => p.Trim()).ToList();
                if (split.Count == 0)
                    continue;
                var projectName  = split[0];
                var destinations = split.Count > 1 && !string.IsNullOrWhiteSpace(split[1]) ? split[1] : projectName;
                // TryAdd keeps the first entry for a repeated name.
                dummies.TryAdd(projectName, destinations);
            }
            
            // The request is started without awaiting; the list refreshes through the remote
            // manager's update event if it raises one.
            RemoteManager.AddDummiesAsync(dummies).AsyncCall();
        }
    }    
}
