/*
 * Runs the import screen of a project. It looks up its UI Toolkit elements and passes file picks,
 * drag-and-drop and column-header clicks to an ImportScreenController. It then draws the file rows
 * that the controller sends back. A user action calls the controller, the controller rebuilds a
 * sorted list and calls Populate, and Populate stores that list in queue and starts LoadItems,
 * which builds one ImportedFileItem per entry. The controller also calls the dialog methods, and
 * ShowImportErrorDialog completes a TaskCompletionSource so the controller can await the user
 * closing that dialog.
 */
using System.IO;
using Sydenor.Backend.Project;
using Sydenor.Maths;
using Sydenor.UI.Elements;
using Sydenor.UI.Elements.Utils;
using SydenorLib.UI.ScreenManagement;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Sydenor.UI.Screens.Dialog;
using Sydenor.UI.Screens.Settings;
using UnityEngine;
using UnityEngine.UIElements;
using I18n = Sydenor.Utils.I18n.I18n;

namespace Sydenor.UI.Screens.Import
{
    /// <summary>
    /// The fields below are filled in Initialize by element name, so each name must match an
    /// element in the document, or the field stays null and later calls on it fail.
    /// </summary>
    public class ImportScreen : Screen<ImportScreenController>
    {
        [SerializeField]
        private UIDocument document;
        [SerializeField]
        private VisualTreeAsset itemTemplate;

        /// <summary>
        /// Latest row list from the controller. Populate replaces it and LoadItems enumerates it
        /// afterwards.
        /// </summary>
        private IEnumerable<ImportedFileItemData> queue;

        /// <summary>
        /// Persisted settings flag; once it is set, the missing-video dialog is never shown again.
        /// </summary>
        private const string LocateFileSettingsKey = "importScreenLocateFile";

        private VisualElement backButton;
        private Label projectTitle;
        private Label videoSitesTextElement;
        private VisualElement videoSitesButton;
        private VisualElement videoContainer;
        private Button continueButton;
        private VisualElement dropZone;

        private ScrollView fileListView;
        private TextElement nameLabel;
        private TextElement durationLabel;
        private TextElement gpsLabel;
        private TextElement videoLabel;
        private Button toggleAllButton;
        private ImageElement chevron;
        private VisualElement emptyState;

        /// <summary>
        /// Looks up the elements, creates the controller and wires every input to it. The header
        /// sort callbacks are registered last, in SetupList.
        /// </summary>
        protected override void Initialize()
        {
            backButton = document.rootVisualElement.Q<VisualElement>("BackButton");
            projectTitle = document.rootVisualElement.Q<Label>("ProjectTitle");
            videoSitesButton = document.rootVisualElement.Q<Label>("VideoSitesButton");
            videoSitesTextElement = document.rootVisualElement.Q<Label>("VideoSitesText");
            videoContainer = document.rootVisualElement.Q<VisualElement>("HeavyFilesSection");
            continueButton = document.rootVisualElement.Q<Button>("ContinueButton");
            dropZone = document.rootVisualElement.Q<VisualElement>("DropZone");

            fileListView = document.rootVisualElement.Q<ScrollView>("FileList");
            nameLabel = document.rootVisualElement.Q<TextElement>("NameLabel");
            durationLabel = document.rootVisualElement.Q<TextElement>("DurationLabel");
            gpsLabel = document.rootVisualElement.Q<TextElement>("GpxLabel");
            videoLabel = document.rootVisualElement.Q<TextElement>("VideoLabel");
            toggleAllButton = document.rootVisualElement.Q<Button>("ToggleAllButton");
            chevron = document.rootVisualElement.Q<ImageElement>("Chevron");

            emptyState = document.rootVisualElement.Q<VisualElement>("EmptyState");

            // Created after the lookups and before any subscription, because the continueButton
            // line reads Controller when it subscribes; if Controller were null there, no handler
            // would be attached.
            Controller = new ImportScreenController(this);

            backButton.RegisterCallback<ClickEvent>(evt => OnBack());

            // Clicking the drop zone opens the same multi-file picker as the heavy-files section.
            // Chosen paths go straight to AddFilesToProject.
            dropZone.RegisterCallback<MouseUpEvent>(_ =>
            {
                FileManager.ShowMultipleFileSelection(SearchDepository, Controller.AddFilesToProject, ControllerExtensions.SupportedVideoFilters);
            });

            // The first delegate accepts a dragged file only if its extension matches the
            // supported video filters; the second receives the accepted paths.
            FileDragHandler.Initialize(file => 
                FileDragHandler.ValidateExtensions(file, ControllerExtensions.SupportedVideoFilters), 
                files =>
            {
                // Drops are ignored while the loading overlay is up, which AddFilesToProjectAsync
                // shows until PopulateFileList hides it, so two imports cannot overlap.
                if (IsFullScreenLoadingVisible)
                    return;
                
                Controller.AddFilesToProject(new List<string>(files));
            });
        
            videoContainer.RegisterCallback<MouseUpEvent>(_ =>
            {
                FileManager.ShowMultipleFileSelection(SearchDepository, Controller.AddFilesToProject, ControllerExtensions.SupportedVideoFilters);
            });

            continueButton.clicked += Controller.ContinueToNextScreen;

            /// Builds text with clickable URLs. See
            /// https://discussions.unity.com/t/how-to-embed-link-into-label-ui-toolkit/898280/6.
            TextHandler.BuildTextWithLinks(
                videoSitesTextElement,
                I18n.Ugc.Get("importScreenVideoSitesMessage"));
            
            // Starts with an empty list and the empty-state panel showing until the controller
            // first calls Populate.
            SetupList();
        }

        private void SetupList()
        {
            fileListView.Clear();
            emptyState.style.display = DisplayStyle.Flex;

            // The scroller direction is set right after the draggable scrollbar is created, so
            // that setup comes first.
            fileListView.CreateDraggableScrollbar();
            fileListView.verticalScroller.slider.direction = Slider.Direction.BottomToTop;

            // Each header always sends the Desc variant, and the controller's UpdateFileOrdering
            // toggles it: from NameDesc, a name click gives NameAsc, and the next click gives
            // NameDesc again.
            nameLabel.RegisterCallback<PointerUpEvent>(_ => SortHandler(TableSort.NameDesc));
            durationLabel.RegisterCallback<PointerUpEvent>(_ => SortHandler(TableSort.DurationDesc));
            gpsLabel.RegisterCallback<PointerUpEvent>(_ => SortHandler(TableSort.GpsDesc));
            videoLabel.RegisterCallback<PointerUpEvent>(_ => SortHandler(TableSort.VideoHiDesc));
        }

        private void SortHandler(TableSort sortOrder)
        {
            Controller.UpdateFileOrdering(sortOrder);
        }

        /// <summary>
        /// Clears the rows, marks the sorted header and hands the list to LoadItems, which fires
        /// without being awaited, so rows are built after this returns.
        /// </summary>
        public void Populate(IEnumerable<ImportedFileItemData> files, TableSort sortOrder)
        {
            fileListView.Clear();
        
            queue = files;
        
            // At most one of the eight header classes ends up set; the VideoLow sorts mark no
            // header.
            nameLabel.SetClass("sortAsc", sortOrder == TableSort.NameAsc);
            gpsLabel.SetClass("sortAsc", sortOrder == TableSort.GpsAsc);
            durationLabel.SetClass("sortAsc", sortOrder == TableSort.DurationAsc);
            videoLabel.SetClass("sortAsc", sortOrder == TableSort.VideoHiAsc);
            
            nameLabel.SetClass("sortDesc", sortOrder == TableSort.NameDesc);
            gpsLabel.SetClass("sortDesc", sortOrder == TableSort.GpsDesc);
            durationLabel.SetClass("sortDesc", sortOrder == TableSort.DurationDesc);
            videoLabel.SetClass("sortDesc", sortOrder == TableSort.VideoHiDesc);

            // Delay loading
            LoadItems().AsyncCall();
        }

        private void OnBack()
        {
            ScreensManager.Instance.PopScreen();
        }

        /// <summary>
        /// Builds one row per queued item from itemTemplate, in the order the controller sorted
        /// them.
        /// </summary>
        private async Task LoadItems()
        {
            emptyState.style.display = DisplayStyle.None;
            
            bool shownLocateMessage = false;
            foreach (ImportedFileItemData item in queue)
            {
                // Stops if the screen object compares equal to null, as a destroyed Unity object
                // does, so no rows are added to a torn-down screen.
                if (this == null)
                    return;

                VisualElement root = itemTemplate.Instantiate().Q<VisualElement>("TemplateRoot");
                fileListView.Add(root);

                try
                {
                    // The local flag limits this call to once per pass, and
                    // ShowFilePermissionError also checks a persisted flag, so the dialog appears
                    // at most once overall.
                    if (item.Status == VideoFileCheckResult.VideoFileNotExist && !shownLocateMessage)
                    {
                        shownLocateMessage = true;
                        ShowFilePermissionError();
                    }
                    
                    // not using delegate functions and such so value is actually an item that we can populate
                    // and not the last item in the collection.
                    new ImportedFileItem(root, item, () => Controller.RemoveFile(item.Path));
                }
                catch (Exception e)
                {
                    // The empty template was already added before the try, so a row that fails
                    // stays in the list unfilled while the remaining items are still built.
                    Log.Error("Failed to populate a file item", e);
                }
                
                if (this == null)
                    return;
            }
        }

        /// <summary>
        /// On first open or on return from a closed screen, the controller reloads the project,
        /// which repopulates the list.
        /// </summary>
        public override void OnOpenScreen(ScreenOpenReason reason)
        {
            base.OnOpenScreen(reason);

            if (reason.State == TransitionStates.JustOpened || reason.State == TransitionStates.ReentryFromJustClosed)
                Controller.OnScreenReloaded();
            
            // This goes through the toggle rule in UpdateFileOrdering, so if the current sort is
            // already NameAsc, the result is NameDesc.
            if(reason.State == TransitionStates.ReentryFromJustClosed)
                Controller.UpdateFileOrdering(TableSort.NameAsc); // Default sorting
        }

        /// <summary>
        /// The first member, NameDesc, is the default value, so the controller's currentSort starts
        /// there. Each Desc/Asc pair is swapped by the controller's InvertOrder.
        /// </summary>
        public enum TableSort
        {
            NameDesc,
            NameAsc,
            DurationDesc,
            DurationAsc,
            GpsDesc,
            GpsAsc,
            VideoHiDesc,
            VideoHiAsc,
            VideoLowDesc,
            VideoLowAsc,
        }

        /// <summary>
        /// A null or empty name is logged and leaves the previous title in place.
        /// </summary>
        public void SetProjectName(string projectName)
        {
            if (string.IsNullOrEmpty(projectName))
            {
                Log.Error("Project name is null or empty");
                return;
            }

            projectTitle.text = projectName;
        }

        /// <summary>
        /// Shows the missing-video dialog only if the settings flag is unset.
        /// </summary>
        private void ShowFilePermissionError()
        {
            var settings = SettingsDatabase.GetSettings();
            
            if(settings.HasFlag(LocateFileSettingsKey))
                return;

            // The flag is saved before the dialog opens, so it stays set even if the dialog is
            // never dismissed.
            settings.SetFlag(LocateFileSettingsKey, true);
            settings.Save();
            
            MidSizeDialogScreen dialog = ScreensManager.Instance.OpenScreen<MidSizeDialogScreen>();
            dialog.SetInfo(
                I18n.Ugc.Get("importDialogAlertMissingVideoTitle"), 
                I18n.Ugc.Get("importDialogAlertMissingVideoMessage"), 
                I18n.Ugc.Get("dialogOkButton"));

            dialog.OnCancelClicked += () => ScreensManager.Instance.CloseScreen(dialog);
        }

        /// <summary>
        /// Opens an error dialog and completes callback when the user closes it, which lets
        /// ShowErrorImportDialog in the controller await the dismissal.
        /// </summary>
        public void ShowImportErrorDialog(string message, TaskCompletionSource<bool> callback)
        {
            ScreensManager.Instance.ClearLastScreen();
            
            MidSizeDialogScreen dialog = ScreensManager.Instance.OpenScreen<MidSizeDialogScreen>();
            dialog.SetInfo(
                I18n.Ugc.Get("importDialogImportErrorTitle"), 
                message, 
                I18n.Ugc.Get("dialogOkButton"));

            // Both cancel and closing call ClosePopup. TrySetResult ignores a second completion,
            // so the task finishes once whichever fires first.
            dialog.OnCancelClicked += ClosePopup;
            dialog.OnScreenClosing += ClosePopup;
            
            void ClosePopup()
            {
                ScreensManager.Instance.CloseScreen(dialog);
                callback.TrySetResult(true);
            }
        }

        /// <summary>
        /// When OK is pressed, the last screens are cleared and the optional onClosed is run; with
        /// no argument, only the clearing happens.
        /// </summary>
        public void ShowErrorOpeningProjectDialog(Action onClosed = null)
        {
            MidSizeDialogScreen dialog = ScreensManager.Instance.OpenScreen<MidSizeDialogScreen>();
            dialog.SetInfo(
                I18n.Ugc.Get("globalErrorOpenProjectTitle"),
                I18n.Ugc.Get("globalErrorOpenProjectMessage"), 
                I18n.Ugc.Get("dialogOkButton"));

            dialog.OnCancelClicked += () =>
            {
                ScreensManager.Instance.ClearLastScreens();
                onClosed?.Invoke();
            };
        }
    }
}
