/*
 * Drives one row of a project list, built either from a local project or from a remote one, and
 * turns user clicks into callbacks that the owning screen assigns (delete, cancel upload, open,
 * video actions, fast update). Local rows poll the projects manager every second to show upload
 * progress, missing files or the uploaded state, and stop polling once the upload has finished.
 * Remote rows set their status text, colors and clickability once, from the remote data. The video
 * area shows a default element with size or progress and swaps in an action element while the
 * pointer is over it; InitVideoLine must run after the video callbacks are assigned.
 */
using System;
using System.Globalization;
using Sydenor.Backend.FeatureFlags;
using Sydenor.Backend.Project;
using Sydenor.Backend.Project.Model;
using Sydenor.Backend.Project.Remote;
using Sydenor.Backend.Project.Remote.Model;
using Sydenor.Backend.Video;
using Sydenor.UI.Elements.Utils;
using Sydenor.Utils;
using UnityEngine;
using UnityEngine.UIElements;
using Caliburn.Micro;
using Button = UnityEngine.UIElements.Button;

namespace Sydenor.UI.Screens.Projects.ListItems
{
    public class ProjectListItem
    {
        public Action<object> DeleteProject { get; set; }
        public Action<int> CancelUpload { get; set; }
        public Action OpenProject { get; set; }

        // VIDEO

        public Action PauseVideo { get; set; }
        public Action CancelVideo { get; set; }
        public Action ResumeVideo { get; set; }
        public Action DownloadVideo { get; set; }
        public Action RemoveVideo { get; set; }
        public Action RequestCurrentDownloadState { get; set; }
        
        // UPLOAD
        public Action<string, string, string> UploadProject { get; set; }
        public Func<long> GetVideoSize { get; set; }
        public Func<long> GetVideoDownloadedSize { get; set; }
        public Func<RouteVideoDownloadStatus> DownloadStatus { get; set; }
        public Action UploadFinished { get; set; }

        public LocalProjectData LocalProjectData { get { return localProjectData; } }

        public RemoteProjectData RemoteProjectData { get { return remoteProjectData; } }

        private const string DateFormat = "yyy-MM-dd HH:mm:ss";
        private const int StatusCheckInterval = 1000;

        private readonly VisualElement root;
        private readonly Label nameLabel;
        private readonly Label statusLabel;
        private readonly Label modifiedLabel;
        private readonly Button removeButton;
        private readonly Button fastUpdateButton;

        private readonly LocalProjectData localProjectData;
        private readonly RemoteProjectData remoteProjectData;
        private readonly IFeatureFlagManager featureManager;

        /// <summary>
        /// A local project opens only while its upload has neither finished nor is running.
        /// </summary>
        private bool CanBeOpened => !localProjectData.UploadFinished && !localManager.IsProjectUploading(localProjectData.Id);

        private readonly VisualElement background;
            
        private readonly VisualElement VideoDownloadContentDownload;
        private readonly VisualElement VideoDownloadContentDefault;
        private readonly VisualElement VideoDownloadContentRemove;
        private readonly VisualElement VideoDownloadContentPause;
        private readonly VisualElement VideoDownloadContentContinue;
        private VisualElement CurrentlyActiveVideoElement;

        /// <summary>
        /// Handle of the one-second poll started by the local constructor; remote rows never set
        /// it.
        /// </summary>
        private IVisualElementScheduledItem statusChecking;

        private readonly ProjectsManager localManager;
        private readonly RemoteProjectsManager remoteManager;

        /// <summary>
        /// Set by UpdateDownloadProgress and consumed by RefreshVideoStateAfterFinishDownload, so a
        /// full refresh runs once after progress updates rather than on every call.
        /// </summary>
        private bool requestCheckAfterDownloadIsComplete;


        /// <summary>
        /// Looks up the child elements that both public constructors share; it does not store root,
        /// which each public constructor assigns itself.
        /// </summary>
        private ProjectListItem(VisualElement root, ProjectsManager localManager, RemoteProjectsManager remoteManager)
        {
            this.localManager = localManager;
            this.remoteManager = remoteManager;

            nameLabel = root.Q<Label>("NameLabel");
            statusLabel = root.Q<Label>("StatusLabel");
            modifiedLabel = root.Q<Label>("ModifiedLabel");
            fastUpdateButton = root.Q<Button>("FastUpdateButton");
            removeButton = root.Q<Button>("ControlButton");

            // Video
            background = root.Q<VisualElement>("Background");
            var groupElement = root.Q("VideoOptionsElement");
            VideoDownloadContentDownload = groupElement.Q("VideoDownload");
            VideoDownloadContentDefault = groupElement.Q("VideoDefault");
            VideoDownloadContentRemove = groupElement.Q("VideoRemove");
            VideoDownloadContentPause = groupElement.Q("VideoPause");
            VideoDownloadContentContinue = groupElement.Q("VideoContinue");
            featureManager = IoC.Get<IFeatureFlagManager>();

            UIScreen.AutomaticTranslation(groupElement);
        }

        public ProjectListItem(VisualElement root, LocalProjectData project, ProjectsManager localManager, RemoteProjectsManager remoteManager) : this(root, localManager, remoteManager)
        {
            this.root = root;
            localProjectData = project;

            nameLabel.text = project.Name;
            modifiedLabel.text = project.UpdatedAt.ToLocalTime().ToString(DateFormat, CultureInfo.CurrentCulture);

            // While the project is uploading, the remove button cancels the upload; otherwise it
            // asks for deletion of the local project.
            removeButton.clicked += () =>
            {
                if (localManager.IsProjectUploading(project.Id))
                {
                    CancelUpload?.Invoke(project.Id);
                }
                else
                {
                    DeleteProject?.Invoke(project);
                }
            };

            // Clicks on the row open the project only when CanBeOpened holds at click time, so
            // rows that are uploading or already uploaded ignore them.
            Clickable openProjectClickableAction = new Clickable(() =>
            {
                if (CanBeOpened)
                {
                    OpenProject?.Invoke();
                }
            });
            root.AddManipulator(openProjectClickableAction);

            // Polls every StatusCheckInterval milliseconds (1000) until UpdateLocalState sees that
            // the upload has finished.
            statusChecking = root.schedule.Execute(UpdateLocalState).Every(StatusCheckInterval);
        }

        public ProjectListItem(VisualElement root, RemoteProjectData project, ProjectsManager localManager, RemoteProjectsManager remoteManager) : this(root, localManager, remoteManager)
        {
            this.root = root;
            localProjectData = null;
            remoteProjectData = project;

            nameLabel.text = project.Name;
            // A timestamp without an offset is taken as UTC and then converted to local time, so
            // the same string shows the same instant on every machine.
            var projectTime = (DateTimeOffset.Parse(project.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime());
            modifiedLabel.text = projectTime.ToString(DateFormat, CultureInfo.CurrentCulture);

            removeButton.clicked += () =>
            {
                DeleteProject?.Invoke(project);
            };
            // The remove button starts hidden for remote rows and is shown again only for dummy
            // projects or deleted ones.
            removeButton.SetClass("hidden", true);


            var status = project.GetStatus();
            // Deleted projects get no open action, so clicking a deleted row never raises
            // OpenProject.
            if (status != RemoteProjectDataStatus.Deleted)
            {
                Clickable openProjectClickableAction = new Clickable(() =>
                {
                    OpenProject?.Invoke();
                });
                root.AddManipulator(openProjectClickableAction);
            }

            // Status text defaults to the subtle color; only the inactive (negative) and public
            // (positive) cases override it.
            statusLabel.style.color = TextColors.Subtle.ToColor();
            if (project.IsReadyToOpen())
            {
                SetEnabled(true);
                if (project.IsDeactivated())
                {
                    statusLabel.text = I18n.Ugc.Get("routeAccessTypeInactive");
                    statusLabel.style.color = TextColors.Negative.ToColor();
                }
                else
                {
                    if (project.TryGetRouteAccessType(out RouteAccessType? accessType))
                    {
                        statusLabel.text = accessType.Value.GetLocalizedString();
                        if (accessType.Value == RouteAccessType.Public)
                        {
                            statusLabel.style.color = TextColors.Positive.ToColor();
                        }
                    }
                    else
                    {
                        statusLabel.text = "Ready to open";
                    }
                }

                // For admins the fast update button is shown, and it is also styled when the
                // remote update time is later than the locally recorded cloud save time.
                if (featureManager.GetBool(FeatureFlag.SydenorUgcAdmin, false))
                {
                    var cloudChangedTime = localManager.GetCloudSaveTime(project.CloudId);
                    fastUpdateButton.AddToClassList("active");
                    if (projectTime.DateTime > cloudChangedTime)
                    {
                        fastUpdateButton.AddToClassList("image-alpha");
                    }
                }


                if (remoteManager.IsDummy(project))
                {
                    removeButton.SetClass("hidden", false);
                }
            }
            else if (project.IsUploading())
            {
                SetEnabled(false);
                statusLabel.text = "Uploading";
            }
            else if (project.GetStatus() == RemoteProjectDataStatus.Failed)
            {
                SetEnabled(false);
                statusLabel.text = "Processing failed";
            }
            else if (project.GetStatus() == RemoteProjectDataStatus.Deleted)
            {
                SetEnabled(false);
                // After SetEnabled(false), the row is re-enabled and made pickable again so that
                // the visible remove button can still be clicked, while the deleted class marks
                // the row.
                root.pickingMode = PickingMode.Position;
                root.SetEnabled(true);
                root.AddToClassList("deleted");
                statusLabel.text = "Deleted";
                removeButton.SetClass("hidden", false);
            }
            else
            {
                SetEnabled(false);
                // Rounds up to whole days: 90000 gives 1.04, shown as "2 days"; exactly 86400
                // gives "1 day"; 0 gives "0 days", since only a count of one takes the singular.
                int days = Mathf.CeilToInt(project.RemainingProcessingTime / 86400f);
                string daysStr = (days > 1 || days == 0) ? "days" : "day";
                statusLabel.text = $"Processing (est. time {days} {daysStr})";
            }
        }

        /// <summary>
        /// Update the state from the local project perspective
        /// </summary>
        private void UpdateLocalState()
        {
            // Checked first so that a finished upload stops the poll at once; the schedule is
            // paused and dropped, so UploadFinished fires a single time.
            if (localProjectData.UploadFinished)
            {
                statusChecking.Pause();
                statusChecking = null;
                UploadFinished?.Invoke();
                SetEnabled(false);
                statusLabel.text = I18n.Ugc.Get("projectStatusUploaded");
            }
            else if (localManager.IsProjectUploading(localProjectData.Id))
            {
                SetEnabled(true);
                root.AddToClassList("uploading");

                // Removed after SetEnabled(true) has added them, so an uploading row stays enabled
                // (its cancel button works) without looking like an openable link.
                background.RemoveFromClassList("custom-cursor--link");
                background.RemoveFromClassList("clickable");

                localManager.GetProjectUploadStatus(localProjectData.Id, out long uploaded, out long total);
                // Percentage of bytes sent, shown with at most one decimal: 512 of 1536 bytes
                // gives 33.3.
                var uploadPercentage = ((double)uploaded / total) * 100;
                statusLabel.text = I18n.Ugc.Get("projectStatusUploading", string.Format("{0:0.#}", uploadPercentage));
            }
            else if (localManager.SomeFilesMissing(localProjectData.Id))
            {
                SetEnabled(true);
                root.AddToClassList("missingFiles");
                statusLabel.text = I18n.Ugc.Get("projectStatusMissingFiles");
            }
            else
            {
                // The normal state clears classes left behind by earlier uploading or
                // missing-files polls.
                root.RemoveFromClassList("uploading");
                root.RemoveFromClassList("missingFiles");
                SetEnabled(true);
                statusLabel.text = I18n.Ugc.Get("projectStatusLocal");
            }
        }


        /// <summary>
        /// Binds the video buttons and hover handlers, then shows the default element. Each button
        /// takes the delegate its property holds at this moment, so the video callbacks must be
        /// assigned before this call; later reassignments are not seen, and a null property adds no
        /// handler.
        /// </summary>
        public void InitVideoLine()
        {
            PairButtonAction(VideoDownloadContentRemove.Q<Button>("TextButton"), RemoveVideo);
            PairButtonAction(VideoDownloadContentContinue.Q<Button>("ContinueButton"), ResumeVideo);
            PairButtonAction(VideoDownloadContentContinue.Q<Button>("CancelButton"), CancelVideo);
            PairButtonAction(VideoDownloadContentPause.Q<Button>("TextButton"), PauseVideo);
            PairButtonAction(VideoDownloadContentDownload.Q<Button>("TextButton"), DownloadVideo);
            PairButtonAction(VideoDownloadContentDownload.Q<Button>("IconButton"), DownloadVideo);
            var videoButtonsList = root.Q("VideoOptionsElement");
            videoButtonsList.RegisterCallback<MouseEnterEvent>((MouseEnterEvent evt) =>
            {
                MouseEnterVideoElement();
            });
            videoButtonsList.RegisterCallback<MouseLeaveEvent>((MouseLeaveEvent evt) =>
            {
                MouseLeaveVideoElement();
            });
            RefreshVideoStateAndTexts();
        }

        /// <summary>
        /// Each click runs the action and then re-evaluates the hover content, so the shown action
        /// element follows the new download status.
        /// </summary>
        private void PairButtonAction(Button button, Action action)
        {
            button.clicked += action;
            button.clicked += MouseEnterVideoElement;
        }

        /// <summary>
        /// Shows the given progress text on the default element and flags that a full refresh is
        /// due.
        /// </summary>
        public void UpdateDownloadProgress(string value)
        {
            VideoDownloadContentDefault.Q<Button>("TextButton").text = value;
            requestCheckAfterDownloadIsComplete = true;
        }

        /// <summary>
        /// Enables or disables the row as a whole, including its clickable look and whether it
        /// receives pointer events.
        /// </summary>
        private void SetEnabled(bool enabled)
        {
            root.SetEnabled(enabled);

            background.SetClass("clickable", enabled);
            background.SetClass("custom-cursor--link", enabled);

            root.pickingMode = enabled ? PickingMode.Position : PickingMode.Ignore;
        }

        /// <summary>
        /// On hover, replaces the shown element with the action that matches the download status:
        /// download when none, pause while running, remove when done, and continue/cancel when
        /// pausing, paused or failed. Relies on InitVideoLine having already set
        /// CurrentlyActiveVideoElement.
        /// </summary>
        private void MouseEnterVideoElement()
        {
            CurrentlyActiveVideoElement.SetDisplay(false);
            var downloadStatus = DownloadStatus?.Invoke() ?? RouteVideoDownloadStatus.None;
            switch (downloadStatus)
            {
                case RouteVideoDownloadStatus.None:
                    CurrentlyActiveVideoElement = VideoDownloadContentDownload;
                    break;
                case RouteVideoDownloadStatus.Running:
                    CurrentlyActiveVideoElement = VideoDownloadContentPause;
                    break;
                case RouteVideoDownloadStatus.Done:
                    CurrentlyActiveVideoElement = VideoDownloadContentRemove;
                    break;
                case RouteVideoDownloadStatus.Pausing:
                case RouteVideoDownloadStatus.Paused:
                case RouteVideoDownloadStatus.Failed:
                    CurrentlyActiveVideoElement = VideoDownloadContentContinue;
                    break;
            }
            CurrentlyActiveVideoElement.SetDisplay(true);
        }

        /// <summary>
        /// Leaving the video area returns to the default element with its size text.
        /// </summary>
        private void MouseLeaveVideoElement()
        {
            RefreshVideoStateAndTexts();
        }

        /// <summary>
        /// Refresh the video state once a download progress update was received
        /// </summary>
        public void RefreshVideoStateAfterFinishDownload()
        {
            // Does nothing unless a progress update arrived since the last refresh; the flag is
            // cleared so that repeated calls refresh only once.
            if (requestCheckAfterDownloadIsComplete)
            {
                requestCheckAfterDownloadIsComplete = false;
                RefreshVideoStateAndTexts();
            }
        }

        public void RefreshVideoStateAndTexts()
        {
            // Hides whatever element was shown; the null check covers the first call, from
            // InitVideoLine.
            CurrentlyActiveVideoElement?.SetDisplay(false);
            var downloadStatus = DownloadStatus?.Invoke() ?? RouteVideoDownloadStatus.None;
            // Every status shows the default element, and the switch only adjusts its text and
            // icon. For Running and Failed the text keeps the last value set by
            // UpdateDownloadProgress.
            CurrentlyActiveVideoElement = VideoDownloadContentDefault;
            switch (downloadStatus)
            {
                case RouteVideoDownloadStatus.None:
                    {
                        CurrentlyActiveVideoElement = VideoDownloadContentDefault;
                        // Nothing has been downloaded yet, so the text reads "0/" followed by the
                        // formatted total size, or "0/--" when the size is unknown.
                        CurrentlyActiveVideoElement.Q<Button>("TextButton").text = "0/" + GetVideoSizeString();
                        CurrentlyActiveVideoElement.Q<Button>("VideoIcon").SetDisplay(true);
                    }
                    break;
                case RouteVideoDownloadStatus.Done:
                    {
                        CurrentlyActiveVideoElement.Q<Button>("TextButton").text = GetVideoSizeString();
                        CurrentlyActiveVideoElement.Q<Button>("VideoIcon").SetDisplay(false);
                    }
                    break;
                case RouteVideoDownloadStatus.Running:
                    {
                        CurrentlyActiveVideoElement.Q<Button>("VideoIcon").SetDisplay(false);
                    }
                    break;
                case RouteVideoDownloadStatus.Pausing:
                case RouteVideoDownloadStatus.Paused:
                    {
                        CurrentlyActiveVideoElement.Q<Button>("VideoIcon").SetDisplay(true);
                        // Paused states ask the owner for the current download state, which may
                        // push a new progress text.
                        RequestCurrentDownloadState();
                    }
                    break;
                case RouteVideoDownloadStatus.Failed:
                    break;
                default:
                    break;
            }
            CurrentlyActiveVideoElement.SetDisplay(true);
        }

        private string GetVideoSizeString()
        {
            var downloadSize = GetVideoSize.Invoke();
            // A size of zero shows "--" instead of a formatted value.
            if (downloadSize == 0)
            {
                return "--";
            }
            return Units.FormatMemory(downloadSize);
        }

        /// <summary>
        /// Each call adds another click handler to the fast update button, so it should be called
        /// once per row.
        /// </summary>
        public void SetUpdateAction(Action<string, string, string> action, RemoteProjectData project)
        {
            fastUpdateButton.clicked += () =>
            {
                // Parsed without the universal styles used in the constructor, so a string that
                // lacks an offset is read as local time here.
                DateTimeOffset projectTime = (DateTimeOffset.Parse(project.UpdatedAt, CultureInfo.InvariantCulture));
                var remoteTimeString = projectTime.DateTime.ToString();
                var localTimeString = localManager.GetCloudSaveTime(project.CloudId).ToString();
                var timestamps = I18n.Ugc.Get("localSaveFrom") + " " + remoteTimeString + " " + "\n" + I18n.Ugc.Get("cloudSaveFrom") + " " + localTimeString;
                // Passes the cloud id, the project name and a two-line text with both timestamps
                // to the given action.
                action(project.CloudId, project.Name, timestamps);
            };
        }
    }
}
