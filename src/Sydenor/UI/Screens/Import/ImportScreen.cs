using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using Sydenor.Backend.FeatureFlags;
using Sydenor.Backend.Project;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Elements.ScrollView;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Screens.Common.ContentMenu;
using SydenorLib.Utils.Threading;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Import
{
    public class ImportScreen : UIScreen
    {
        /// <summary>
        /// Column and direction used to pick which header shows a sort icon and whether that icon
        /// points up or down.
        /// </summary>
        public enum TableSort
        {
            NameAsc,
            NameDesc,
            DurationAsc,
            DurationDesc,
            GpsAsc,
            GpsDesc,
            VideoHiAsc,
            VideoHiDesc,
            VideoLowAsc,
            VideoLowDesc
        }

        /// <summary>
        /// Template cloned once per file row in Populate.
        /// </summary>
        [SerializeField] private VisualTreeAsset importedFileItemAsset;

        /// <summary>
        /// Paths passed to Resources.Load, so they are relative to a Resources folder and have no
        /// file extension.
        /// </summary>
        private const string DescSortingIconPath = "Icons/icon-sort-desc";
        private const string AscSortingIconPath = "Icons/icon-sort-asc";

        private ImportScreenController controller;
        private IFeatureFlagManager featureFlagManager;

        private ContentMenu contentMenu;
        private Button continueButton;
        private Label projectName;
        private VisualElement initialBox;
        private Button initialButton;
        private VisualElement tableBox;
        private Button nameHeader;
        private Button durationHeader;
        private Button gpsHeader;
        private ScrollView itemScrollView;
        private Button addFileButton;
        private Button removeAllButton;
        private Button videoHighHeader;
        private Button videoLowHeader;


        protected override void Initialize()
        {
            base.Initialize();
            controller = new ImportScreenController(this);
            featureFlagManager = IoC.Get<IFeatureFlagManager>();
        }

        public void LoadProject(int projectId)
        {
            controller.LoadProject(projectId);
        }

        /// <summary>
        /// The order at the end matters: the empty Populate call hides the loading overlay, so the
        /// overlay is shown after it. The controller's reload is then expected to replace both with
        /// real data.
        /// </summary>
        protected override void LoadViews()
        {
            base.LoadViews();

            contentMenu = new ContentMenu(root.Q("ContentMenu"), ScreenStep.Import);
            continueButton = root.Q<Button>("ContinueButton");
            projectName = root.Q<Label>("ProjectName");
            initialBox = root.Q("InitialBox");
            initialButton = initialBox.Q<Button>("Button");
            tableBox = root.Q("TableBox");

            var header = tableBox.Q("Header");

            nameHeader = header.Q("Name").Q<Button>();
            durationHeader = header.Q("Duration").Q<Button>();
            gpsHeader = header.Q("Gps").Q<Button>();
            videoHighHeader = header.Q("VideoHigh").Q<Button>();
            videoLowHeader = header.Q("VideoLow").Q<Button>();

            itemScrollView = tableBox.Q<ScrollView>("Items");
            addFileButton = tableBox.Q<Button>("AddFileButton");
            removeAllButton = tableBox.Q<Button>("RemoveAllButton");

            // The empty-state button and the table's add button both open the same file picker.
            initialButton.clicked += AddFiles;
            continueButton.clicked += controller.ContinueToNextScreen;
            itemScrollView.AddManipulator(new MouseScrollManipulator(itemScrollView));

            // Each header only ever passes its column's ascending value. Any switch to descending
            // has to come from the controller, which calls Populate back with the sort it settled
            // on.
            nameHeader.clicked += () => controller.UpdateFileOrdering(TableSort.NameAsc);
            durationHeader.clicked += () => controller.UpdateFileOrdering(TableSort.DurationAsc);
            gpsHeader.clicked += () => controller.UpdateFileOrdering(TableSort.GpsAsc);
            videoHighHeader.clicked += () => controller.UpdateFileOrdering(TableSort.VideoHiAsc);
            videoLowHeader.clicked += () => controller.UpdateFileOrdering(TableSort.VideoLowAsc);
            addFileButton.clicked += AddFiles;
            removeAllButton.clicked += ShowRemoveAllFilesDialog;

            Populate(new(), TableSort.NameAsc);
            ShowFullScreenLoading();
            controller.OnScreenReloaded();
        }

        public void SetProjectName(string name) => projectName.text = name;

        /// <summary>
        /// Rebuilds every row on each call, using the list as given. It does not sort the files
        /// itself; sort only chooses the header icon.
        /// </summary>
        public void Populate(List<ImportedFileItemData> files, TableSort sort)
        {
            itemScrollView.Clear();

            // An empty list switches to the empty-state box and hides the loading overlay. The
            // non-empty path leaves the overlay alone.
            if (files.Count <= 0)
            {
                tableBox.SetDisplay(false);
                initialBox.SetDisplay(true);
                continueButton.SetDisplay(false);
                HideFullScreenLoading();
                return;
            }

            initialBox.SetDisplay(false);
            tableBox.SetDisplay(true);

            SetSorting(sort);

            foreach (var data in files)
            {
                var item = importedFileItemAsset.Instantiate();
                itemScrollView.Add(item);
                // The row's remove callback captures this row's path, so confirming the dialog
                // removes that file by path.
                new ImportedFileItem(item, data, () => ShowRemoveFileDialog(data.Path));
            }

            // Continue is offered only when every file passed its check. One file with any non-OK
            // status hides it.
            continueButton.SetDisplay(files.TrueForAll(item => item.Status == VideoFileCheckResult.OK));
        }

        /// <summary>
        /// message is treated as a localisation key, not as display text. Without it, the default
        /// title key is used. The only button returns to the projects screen.
        /// </summary>
        public void ShowErrorOpeningProjectDialog(string message = null)
        {
            HideFullScreenLoading();
            var dialog = SimpleDialog.Create(I18n.Ugc.Get(message ?? "importDialogProjectErrorTitle"), null,
                    new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral,
                        I18n.Ugc.Get("importDialogProjectErrorButton"), UIController.Instance.ShowProjectsScreen));
            ShowDialog(dialog);
        }

        /// <summary>
        /// Completes dialogComplete with true when the button is pressed, so a caller awaiting its
        /// Task resumes only after the user dismisses the error.
        /// </summary>
        public void ShowImportErrorDialog(string error, TaskCompletionSource<bool> dialogComplete)
        {
            var dialog = SimpleDialog.Create(I18n.Ugc.Get("importDialogImportErrorTitle"), error,
                    new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral,
                        I18n.Ugc.Get("importDialogImportErrorButton"),
                        (d) =>
                        {
                            HideDialog(d);
                            dialogComplete.SetResult(true);
                        }));
            ShowDialog(dialog);
        }

        private void ShowRemoveFileDialog(string fileName)
        {
            var dialog = SimpleDialog.Create(I18n.Ugc.Get("importDialogRemoveTitle"),
                I18n.Ugc.Get("importDialogRemoveText", fileName),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Destructive,
                    I18n.Ugc.Get("importDialogRemoveButtonConfirm"), (d) =>
                    {
                        controller.RemoveFile(fileName);
                        HideDialog(d);
                    }),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Passive,
                    I18n.Ugc.Get("importDialogRemoveButtonCancel"), (d) => { HideDialog(d); }));
            ShowDialog(dialog);
        }

        private void ShowRemoveAllFilesDialog()
        {
            var dialog = SimpleDialog.Create(I18n.Ugc.Get("importDialogRemoveAllTitle"),
                I18n.Ugc.Get("importDialogRemoveAllText"),
                new(SimpleDialog.ButtonStyle.Destructive, I18n.Ugc.Get("importDialogRemoveAllButtonConfirm"), d =>
                {
                    controller.RemoveAllFiles();
                    HideDialog(d);
                }),
                new(SimpleDialog.ButtonStyle.Passive, I18n.Ugc.Get("importDialogRemoveAllButtonCancel"),
                    d => HideDialog(d)));
            ShowDialog(dialog);
        }

        /// <summary>
        /// Clears the icon on all five headers, then sets one, so at most one column shows a sort
        /// arrow at a time. Example: VideoLowDesc puts the descending icon on videoLowHeader and
        /// removes the icon from the name header. A value not in the switch throws
        /// ArgumentException.
        /// </summary>
        private void SetSorting(TableSort sort)
        {
            var (target, path) = sort switch
            {
                TableSort.NameDesc => (nameHeader, DescSortingIconPath),
                TableSort.NameAsc => (nameHeader, AscSortingIconPath),
                TableSort.DurationDesc => (durationHeader, DescSortingIconPath),
                TableSort.DurationAsc => (durationHeader, AscSortingIconPath),
                TableSort.GpsDesc => (gpsHeader, DescSortingIconPath),
                TableSort.GpsAsc => (gpsHeader, AscSortingIconPath),
                TableSort.VideoHiDesc => (videoHighHeader, DescSortingIconPath),
                TableSort.VideoHiAsc => (videoHighHeader, AscSortingIconPath),
                TableSort.VideoLowDesc => (videoLowHeader, DescSortingIconPath),
                TableSort.VideoLowAsc => (videoLowHeader, AscSortingIconPath),
                _ => throw new ArgumentException("Unknown sorting type")
            };
            Array.ForEach(new[] { nameHeader, durationHeader, gpsHeader, videoHighHeader, videoLowHeader },
                x => { x.iconImage = null; });
            var texture = Resources.Load<Texture2D>(path);
            target.iconImage = texture;
        }

        /// <summary>
        /// async void, started from Update, so nothing awaits it.
        /// </summary>
        private async void AddCustomVideoFile()
        {
            // Opens the picker in the folder last used for videos. It falls back to the desktop
            // when there is no remembered path or that folder no longer exists.
            string videoFolder = controller.GetLastVideoPath();
            if (string.IsNullOrEmpty(videoFolder) || !Directory.Exists(videoFolder))
            {
                videoFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            // A null result, or only empty entries, ends without adding anything.
            var filePaths = OpenFileDialog.GetOpenVideoFileDialogOSX(videoFolder);
            if (filePaths == null)
            {
                return;
            }

            var filePathList = filePaths.Where(x => !string.IsNullOrEmpty(x)).ToList();
            if (filePathList.Count <= 0)
            {
                return;
            }

            // Exactly one video is accepted here, unlike AddFiles, which passes every selected
            // path on.
            if (filePathList.Count > 1)
            {
                await controller.ShowErrorImportDialog("Only one final video file can be selected");
                return;
            }

            var videoTimelapsePath = filePathList[0];
            // Swaps the last four characters for ".gpx". For example, "/rides/alps.mp4" becomes
            // "/rides/alps.gpx". The GPX file must sit beside the video under the same base name.
            var gpxTimelapsePath = videoTimelapsePath.Substring(0, videoTimelapsePath.Length - 4) + ".gpx";

            var fileInfo = new FileInfo(gpxTimelapsePath);
            if (!fileInfo.Exists)
            {
                await controller.ShowErrorImportDialog(
                    $"Video gpx file {fileInfo.Name} doesn't exist in the same folder as video file");
                return;
            }

            controller.AddCustomVideoAndGpxToProject(videoTimelapsePath, gpxTimelapsePath);
        }

        /// <summary>
        /// Checks the flags on every frame, each with a default of false, so the shortcut works
        /// only when one of the two flags is set.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            if (featureFlagManager.GetBool(FeatureFlag.SydenorUgcAdmin, false) ||
                featureFlagManager.GetBool(FeatureFlag.SydenorUgcPowerUser, false))
            {
                if (ScreenInput.GetCtrl() && Input.GetKeyDown(KeyCode.I))
                {
                    AddCustomVideoFile();
                }
            }
        }

        private void AddFiles()
        {
            // The analytics event is sent without waiting for it, so the file dialog opens
            // straight away.
            controller.Analytics.SendInteractionEventAsync("add_files").AsyncCall(nameof(AddFiles));
            string videoFolder = controller.GetLastVideoPath();
            if (string.IsNullOrEmpty(videoFolder) || !Directory.Exists(videoFolder))
            {
                videoFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            var paths = OpenFileDialog.GetOpenVideoFileDialogOSX(videoFolder);
            if (paths == null)
            {
                return;
            }

            var pathList = paths.Where(x => !string.IsNullOrEmpty(x)).ToList();
            if (pathList.Count <= 0)
            {
                return;
            }

            controller.AddFilesToProject(pathList);
        }

        /// <summary>
        /// Unity message, forwarded so the controller can respond when the app gains or loses
        /// focus.
        /// </summary>
        private void OnApplicationFocus(bool focus)
        {
            controller.OnApplicationFocus(focus);
        }
    }
}
