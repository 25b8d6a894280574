/*
 * Shows the user's projects as a sortable list that mixes local and remote entries, and forwards
 * every user action to a ProjectsScreenController created in Initialize. LoadViews looks up the UI
 * elements and hooks up their buttons, then calls the controller's InitScreen. The controller
 * pushes data back through SetVersion, SetAvatarImage and SetProjects. SetProjects rebuilds the
 * rows, and each row is a ProjectListItem whose callbacks point back into the controller. Every
 * frame, Update asks the controller whether the projects need refreshing, then polls the video
 * download status of each row in projectListItems, and refreshes the progress text at most about
 * twice a second.
 */
using System;
using System.Collections.Generic;
using Sydenor.Backend.Project.Model;
using Sydenor.Backend.Project.Remote.Model;
using Sydenor.Backend.Video;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Elements.CachedImage;
using Sydenor.UI.Elements.ScrollView;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common.ContentMenu;
using Sydenor.UI.Screens.Import;
using Sydenor.UI.Screens.Login;
using Sydenor.UI.Screens.Projects.Dialogs;
using Sydenor.UI.Screens.Projects.ListItems;
using Sydenor.UI.Shortcuts;
using Sydenor.Utils;
using SydenorLib.Utils.Clocks;
using UnityEngine;
using UnityEngine.UIElements;
using static Sydenor.Backend.Project.Remote.Model.RemoteProjectDataExtensions;
using static SydenorLib.Utils.EnumerableExtension;
using Object = System.Object;
using Units = Sydenor.Utils.Units;

namespace Sydenor.UI.Screens.Projects
{
    /// <summary>
    /// The screen holds no project data of its own: rows and sort order come from the controller,
    /// and button clicks go straight back to it or through confirmation dialogs.
    /// </summary>
    public class ProjectsScreen : UIScreen
    {
        /// <summary>
        /// Each value pairs a table column with a direction; SetSorting turns it into a header
        /// button plus an ascending or descending icon.
        /// </summary>
        public enum TableSort
        {
            NameAsc,
            NameDesc,
            StatusAsc,
            StatusDesc,
            DateAsc,
            DateDesc,
            VideoSizeAsc,
            VideoSizeDesc
        }

        /// <summary>
        /// These are Resources paths without a file extension, loaded with Resources.Load in
        /// SetSorting.
        /// </summary>
        private const string DescSortingIconPath = "Icons/icon-sort-desc";
        private const string AscSortingIconPath = "Icons/icon-sort-asc";

        [SerializeField] private VisualTreeAsset newProjectDialogAsset;
        [SerializeField] private VisualTreeAsset projectListItemAsset;

        /// <summary>
        /// Lists the rows in the same order as the scroll view's children. SetProjects rebuilds it,
        /// and UpdateVideoDownload walks it every frame.
        /// </summary>
        private readonly List<ProjectListItem> projectListItems = new();
        private Label versionLabel;

        // Menu
        private CachedImage avatarImage;

        // Placeholder
        private VisualElement placeholder;

        // Main content
        private VisualElement mainContent;
        private ScrollView projectsScrollView;
        /// <summary>
        /// This is non-null only while the new-project dialog is open, which is how
        /// ShowNewProjectDialog avoids opening a second copy.
        /// </summary>
        private NewProjectDialog newProjectDialog;

        private Button nameHeaderButton;
        private Button statusHeaderButton;
        private Button modifiedHeaderButton;
        private Button videoHeaderButton;

        private ProjectsScreenController controller;
        /// <summary>
        /// Stays null until the first Update, so the first frame always refreshes the progress
        /// text.
        /// </summary>
        private TimeSpan? updateVideoDownloadProgressTimestamp;

        protected override void Initialize()
        {
            base.Initialize();
            controller = new ProjectsScreenController(this);
        }

        protected override void LoadViews()
        {
            base.LoadViews();
            versionLabel = root.Q<Label>(name: "VersionLabel");
            // The label stays blank until the controller calls SetVersion.
            versionLabel.text = string.Empty;
            LoadMenuViews();
            LoadPlaceholderViews();
            LoadMainContentViews();
            // Runs after every element field is assigned, because controller callbacks such as
            // SetProjects write to placeholder, mainContent and projectsScrollView.
            controller?.InitScreen();
        }

        public void SetVersion(string version)
        {
            versionLabel.text = version;
        }

        public void SetAvatarImage(string imageUrl)
        {
            avatarImage.Url = imageUrl;
        }

        /// <summary>
        /// Each tuple is expected to have at least one non-null side. An empty list still clears
        /// the old rows and sets the sort icon; it only swaps the table for the placeholder. The
        /// rows keep the order given here, since the sort argument only changes the header icon.
        /// </summary>
        public void SetProjects(List<(LocalProjectData? local, RemoteProjectData? remote)> projects,
            TableSort sort)
        {
            if (projects.IsNullOrEmpty())
            {
                placeholder.SetDisplay(true);
                mainContent.SetDisplay(false);
            }
            else
            {
                placeholder.SetDisplay(false);
                mainContent.SetDisplay(true);
            }

            // Both collections are cleared together so that Update stops polling rows that are no
            // longer shown.
            projectsScrollView.Clear();
            projectListItems.Clear();

            foreach (var item in projects)
            {
                AddProjectListItem(item.local, item.remote);
            }

            SetSorting(sort);
        }

        public void ShowUpdateAvailableDialog()
        {
            // Yes hands off to controller.UpdateApp without closing the dialog; No only closes it.
            var dialog = SimpleDialog.Create(
                I18n.Ugc.Get("updateAvailableDialogTitle"),
                I18n.Ugc.Get("updateAvailableDialogMessage"),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Active,
                    I18n.Ugc.Get("updateAvailableDialogButtonYes"),
                    _ => { controller.UpdateApp(); }
                ),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Passive,
                    I18n.Ugc.Get("updateAvailableDialogButtonNo"),
                    HideDialog
                )
            );
            ShowDialog(dialog);
        }

        public void ShowDownloadInstallerFailedDialog()
        {
            var dialog = SimpleDialog.Create(
                I18n.Ugc.Get("downloadInstallerFailedDialogTitle"),
                I18n.Ugc.Get("downloadInstallerFailedDialogMessage"),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral,
                    I18n.Ugc.Get("downloadInstallerFailedDialogButton"),
                    HideDialog
                )
            );
            ShowDialog(dialog);
        }

        /// <summary>
        /// When both sides are present, the local data is used. When local is null, remote must be
        /// non-null, as the null-forgiving operators assume.
        /// </summary>
        private void AddProjectListItem(LocalProjectData? local, RemoteProjectData? remote)
        {
            var projectListItemInstance = projectListItemAsset.Instantiate();
            var listItem = local != null
                ? new ProjectListItem(projectListItemInstance, local, controller.LocalManager, controller.RemoteManager)
                : new ProjectListItem(projectListItemInstance, remote!, controller.LocalManager,
                    controller.RemoteManager);

            listItem.DeleteProject = ShowRemoveProjectDialog;
            // The closure captures this listItem so that ShowCancelUploadDialog can hook the row's
            // UploadFinished event.
            listItem.CancelUpload = id => { ShowCancelUploadDialog(id, listItem); };

            if (local != null)
            {
                listItem.OpenProject = () => controller.OpenLocalProject(local);
            }
            else
            {
                // do not display download video for deleted remote project as project will not have video
                listItem.OpenProject = () => controller.OpenRemoteProject(remote!);
                // Every video callback is keyed by CloudId. Local rows and deleted remote rows get
                // none of these callbacks and never call InitVideoLine.
                if (remote.GetStatus() != RemoteProjectDataStatus.Deleted)
                {
                    listItem.DownloadVideo = () => { controller.StartVideoDownload(remote!.CloudId); };
                    listItem.PauseVideo = () => { controller.PauseVideoDownload(remote!.CloudId); };
                    listItem.CancelVideo = () => { controller.CancelVideoDownload(remote!.CloudId); };
                    listItem.ResumeVideo = () => { controller.ResumeVideoDownload(remote!.CloudId); };
                    listItem.RemoveVideo = () => { controller.DeleteVideo(remote!.CloudId); };
                    listItem.GetVideoSize = () => controller.GetVideoSize(remote!.CloudId);
                    listItem.DownloadStatus = () => controller.GetVideoDownloadStatus(remote!.CloudId);
                    listItem.GetVideoDownloadedSize = () =>
                        controller.GetVideoDownloadProgress(remote!.CloudId).DownloadedBytes;
                    // Lets the row fetch its current progress text at once instead of waiting for
                    // the throttled pass in Update.
                    listItem.RequestCurrentDownloadState = () => { RefreshVideoDownloadText(listItem); };
                    listItem.InitVideoLine();
                }
            }

            // The row is added to the scroll view and the list in the same order, which keeps the
            // two aligned.
            projectsScrollView.Add(projectListItemInstance);
            projectListItems.Add(listItem);
            if (local == null)
            {
                // Only rows without local data get the update action, which opens
                // ShowUploadProjectDialog for that remote project.
                listItem.SetUpdateAction(ShowUploadProjectDialog, remote!);
            }
        }

        private void ShowUploadProjectDialog(string projectID, string projectName, string dateText)
        {
            // The title is the localized prefix followed by the project name, and the message is
            // the date text supplied by the row. Confirm closes the dialog before calling
            // DownloadRoute.
            var dialog = SimpleDialog.Create(
                I18n.Ugc.Get("updateProject") + " " + projectName,
                dateText,
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral,
                    I18n.Ugc.Get("cancel"),
                    HideDialog
                ),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, I18n.Ugc.Get("confirm"), d =>
                {
                    HideDialog(d);
                    controller.DownloadRoute(projectID);
                }
                )
            );
            ShowDialog(dialog);
        }

        /// <summary>
        /// The project is an untyped Object that is passed unchanged to controller.RemoveProject;
        /// nothing is removed until the destructive button is pressed.
        /// </summary>
        private void ShowRemoveProjectDialog(Object project)
        {
            var dialog = SimpleDialog.Create(
                I18n.Ugc.Get("projectsDialogRemoveTitle"),
                I18n.Ugc.Get("projectsDialogRemoveText"),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Destructive,
                    I18n.Ugc.Get("projectsDialogRemoveButtonConfirm"),
                    d =>
                    {
                        controller.RemoveProject(project);
                        HideDialog(d);
                    }
                ),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Passive,
                    I18n.Ugc.Get("projectsDialogRemoveButtonCancel"),
                    HideDialog
                )
            );
            ShowDialog(dialog);
        }

        private void ShowCancelUploadDialog(int id, ProjectListItem item)
        {
            // The cancel button reuses the remove dialog's cancel text key.
            var dialog = SimpleDialog.Create(
                I18n.Ugc.Get("projectsDialogCancelUploadTitle"),
                I18n.Ugc.Get("projectsDialogCancelUploadText"),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Destructive,
                    I18n.Ugc.Get("projectsDialogCancelUploadButtonConfirm"),
                    d =>
                    {
                        controller.AbortUpload(id);
                        HideDialog(d);
                    }
                ),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Passive,
                    I18n.Ugc.Get("projectsDialogRemoveButtonCancel"),
                    HideDialog
                )
            );
            ShowDialog(dialog);
            // This is assigned after the dialog is shown, so if the upload finishes while the user
            // is still deciding, the row closes the dialog itself.
            item.UploadFinished = () => { HideDialog(dialog); };
        }

        private void ShowNewProjectDialog()
        {
            // Only one new-project dialog can be open at a time; repeated clicks on either New
            // Project button do nothing.
            if (newProjectDialog != null)
            {
                return;
            }

            TemplateContainer dialog = newProjectDialogAsset.Instantiate();
            newProjectDialog = new NewProjectDialog(dialog)
            {
                CreateProjectButtonClicked = OnNewProjectDialogCreateProjectButtonClicked,
                CancelButtonClicked = HideNewProjectDialog
            };
            ShowDialog(newProjectDialog);
        }

        private void HideNewProjectDialog()
        {
            if (newProjectDialog == null)
            {
                return;
            }

            HideDialog(newProjectDialog.Root);
            // Clearing the field is what allows ShowNewProjectDialog to open a fresh dialog next
            // time.
            newProjectDialog = null;
        }

        /// <summary>
        /// On success, the dialog closes and ImportScreen is pushed with the new project's ID. If
        /// creating the project throws, the dialog stays open and shows the exception message.
        /// </summary>
        private void OnNewProjectDialogCreateProjectButtonClicked()
        {
            try
            {
                var projectID = controller.CreateLocalProject(newProjectDialog.ProjectName);
                HideNewProjectDialog();
                ScreensManager.Instance.PushScreen<ImportScreen>().LoadProject(projectID);
            }
            catch (Exception e)
            {
                newProjectDialog.SetError(e.Message);
            }
        }

        private void SetSorting(TableSort sort)
        {
            // For example, DateDesc selects modifiedHeaderButton with the descending icon. A value
            // outside the enum throws ArgumentException.
            var (button, iconPath) = sort switch
            {
                TableSort.NameDesc => (nameHeaderButton, DescSortingIconPath),
                TableSort.NameAsc => (nameHeaderButton, AscSortingIconPath),
                TableSort.StatusDesc => (statusHeaderButton, DescSortingIconPath),
                TableSort.StatusAsc => (statusHeaderButton, AscSortingIconPath),
                TableSort.DateDesc => (modifiedHeaderButton, DescSortingIconPath),
                TableSort.DateAsc => (modifiedHeaderButton, AscSortingIconPath),
                TableSort.VideoSizeAsc => (videoHeaderButton, AscSortingIconPath),
                TableSort.VideoSizeDesc => (videoHeaderButton, DescSortingIconPath),
                _ => throw new ArgumentException("Unknown sorting type")
            };

            // All four header icons are cleared first, so only the active column shows an arrow.
            Array.ForEach(new[] {nameHeaderButton, statusHeaderButton, modifiedHeaderButton, videoHeaderButton},
                x => x.iconImage = null);
            button.iconImage = Resources.Load<Texture2D>(iconPath);
        }

        #region Loading Views

        private void LoadMenuViews()
        {
            avatarImage = root.Q<CachedImage>(name: "AvatarImage");

            var logoutButton = root.Q<Button>(name: "LogoutButton");
            // The method group is bound to the controller instance here, so the controller must
            // already exist when the menu views load.
            logoutButton.clicked += controller.Logout;

            var helpButton = root.Q<Button>(name: "HelpButton");
            helpButton.clicked += KnowledgeBaseHelper.OpenProjectsKnowledgeBase;
        }

        private void LoadPlaceholderViews()
        {
            placeholder = root.Q(name: "Placeholder");

            var placeholderNewProjectButton = placeholder.Q<Button>(name: "NewProjectButton");
            placeholderNewProjectButton.clicked += ShowNewProjectDialog;
        }

        protected override void Update()
        {
            base.Update();
            // The null-conditional call lets Update run safely even if no controller has been
            // created.
            controller?.CheckProjectRefreshing();
            UpdateVideoDownload();
        }

        private void LoadMainContentViews()
        {
            mainContent = root.Q(name: "MainContent");

            var newProjectButton = mainContent.Q<Button>(name: "NewProjectButton");
            newProjectButton.clicked += ShowNewProjectDialog;

            var listHeader = mainContent.Q(name: "ListHeader");
            nameHeaderButton = listHeader.Q(name: "Name").Q<Button>();
            // Each header sends a fixed sort value to the controller. The arrow only changes when
            // the controller passes a sort back through SetProjects.
            nameHeaderButton.clicked += () => controller.UpdateFileOrdering(TableSort.NameAsc);
            videoHeaderButton = listHeader.Q(name: "Video").Q<Button>();
            videoHeaderButton.clicked += () => controller.UpdateFileOrdering(TableSort.VideoSizeDesc);
            statusHeaderButton = listHeader.Q(name: "Status").Q<Button>();
            statusHeaderButton.clicked += () => controller.UpdateFileOrdering(TableSort.StatusAsc);
            modifiedHeaderButton = listHeader.Q(name: "Modified").Q<Button>();
            modifiedHeaderButton.clicked += () => controller.UpdateFileOrdering(TableSort.DateDesc);

            projectsScrollView = mainContent.Q<ScrollView>(name: "ProjectsScrollView");
            projectsScrollView.AddManipulator(new MouseScrollManipulator(projectsScrollView));
        }

        private void UpdateVideoDownload()
        {
            // The progress text is refreshed when more than 0.5 s have passed since the last
            // refresh. For example, with frames 0.1 s apart starting at t=0, the next refresh
            // happens at t=0.6, because the comparison is strict.
            var updateDownloadProgress =
                updateVideoDownloadProgressTimestamp == null ||
                updateVideoDownloadProgressTimestamp.Value.SecondsSince() > 0.5;
            foreach (var item in projectListItems)
            {
                UpdateVideoDownload(item, updateDownloadProgress);
            }

            // The timestamp is updated after the loop, so every row in one pass sees the same
            // flag.
            if (updateDownloadProgress)
            {
                updateVideoDownloadProgressTimestamp = Clock.Now;
            }
        }

        private void UpdateVideoDownload(ProjectListItem item, bool updateProgress)
        {
            // Rows without remote data have no cloud video, so they are skipped.
            if (item.RemoteProjectData == null)
            {
                return;
            }

            var cloudId = item.RemoteProjectData.CloudId;
            RouteVideoDownloadStatus downloadStatus = controller.GetVideoDownloadStatus(cloudId);
            // Running rows only update their text on throttled frames. Done triggers
            // RefreshVideoStateAfterFinishDownload on every frame while that status lasts. Other
            // statuses are ignored here.
            switch (downloadStatus)
            {
                case RouteVideoDownloadStatus.Running:

                    if (!updateProgress) return;

                    RouteVideoDownloadProgress progress = controller.GetVideoDownloadProgress(cloudId);
                    var downloadProgressString = GetDownloadProgressString(progress);
                    item.UpdateDownloadProgress(downloadProgressString);
                    break;
                case RouteVideoDownloadStatus.Done:
                    item.RefreshVideoStateAfterFinishDownload();
                    break;
            }
        }

        private void RefreshVideoDownloadText(ProjectListItem item)
        {
            // RemoteProjectData must be non-null; this is only reached through
            // RequestCurrentDownloadState, which is wired for remote rows only.
            RouteVideoDownloadProgress progress =
                controller.GetVideoDownloadProgress(item.RemoteProjectData.CloudId);
            var downloadProgressString = GetDownloadProgressString(progress);
            // Only an exact progress value of 1 counts as finished and triggers a full refresh of
            // the row's state and texts; any other value only updates the progress text.
            if (progress.Value == 1f)
            {
                item.RefreshVideoStateAndTexts();
            }
            else
            {
                item.UpdateDownloadProgress(downloadProgressString);
            }
        }

        private string GetDownloadProgressString(RouteVideoDownloadProgress progress)
        {
            // When the total size is unknown, the downloaded amount is shown with its own unit
            // followed by a question mark.
            if (progress.TotalBytes <= 0)
            {
                return $"{Units.FormatMemory(progress.DownloadedBytes)}/?";
            }

            // The unit is chosen from the total size, and the downloaded bytes are converted to
            // that same unit so the two numbers can be compared. Only the first part of the
            // downloaded value's formatted output is used, followed by the fully formatted total.
            var formatter = Units.GetMemoryFormatter(progress.TotalBytes, out var convertedValue);
            var convertedFinishedValue = global::SydenorLib.Utils.Units.UnitConverter.ConvertInformationFromBytes(progress.DownloadedBytes, formatter.Unit);
            var formattedFinishedValue = formatter.FormatParts(convertedFinishedValue);
            var formattedRemainValue = formatter.Format(convertedValue);
            return $"{formattedFinishedValue[0]}/{formattedRemainValue}";
        }

        #endregion

        protected override void GlobalKeyHandling()
        {
            base.GlobalKeyHandling();

            // The PasteDummyProject shortcut passes the system clipboard text to
            // controller.AddDummyProjects.
            ShortcutController.Instance.CheckInput(ShortcutActionType.PasteDummyProject,
                () => { controller.AddDummyProjects(GUIUtility.systemCopyBuffer); });
        }
    }
}
