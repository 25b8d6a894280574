/*
 * A UXML admin panel that, once Initialize runs, finds its child controls by name, wires them to
 * handlers, and shows or hides groups of controls. Visibility depends on the type of the current
 * Screen and on whether a project with a cloud id is loaded. The handlers delegate to
 * AdminPanelController for settings, cloud loading, GPX export and map links. Results are reported
 * through dialogs on Screen or through the public Action fields that the owner subscribes to.
 * Screen should be set before Initialize, because visibility is decided there only once. The panel
 * hides itself by removing the "active" class from its parent when a mouse press lands outside it.
 */
using System;
using System.IO;
using NLog;
using SydenorLib.Logging;
using Sydenor.Backend.AR;
using Sydenor.Backend.Settings;
using Sydenor.UI;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Cutting;
using Sydenor.UI.Screens.Projects;
using Sydenor.UI.Screens.Summary;
using SydenorLib.Maths;
using Unity;
using Random = System.Random;
using UnityEngine;
using UnityEngine.UIElements;
using Utils.GpsData;

namespace Sydenor.UI.Screens.Common.AdminPanel
{
    [UxmlElement]
    public partial class AdminPanel : VisualElement
    {
        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();

        /// <summary>
        /// This value is static, so it is shared by every panel and survives re-initialization. The
        /// debug arrows toggle reads it on Initialize and writes it on each change.
        /// </summary>
        public static bool IsCompassDebugModeEnabled = false;

        public Action<bool> GalleryToggleChanged;
        public Action NorthDebugToolsChanged;
        public Action<ScreenStep> OpenScreen;
        public Action ClearThumbnail;
        private TextField testerIdField;
        private TextField cloudIdField;
        private Toggle galleryToggle;
        private readonly AdminPanelController controller;
        private Button modelScreenButton;
        private Button cropRemoveButton;
        private bool initialized;
        private Button clearThumbnailButton;

        public UIScreen Screen { get; set; }

        public AdminPanel()
        {
            var arGameObject = GameObject.Find("AR");
            // This needs a scene object named "AR". GameObject.Find returns null otherwise, and
            // the GetComponent call then throws.
            controller = new AdminPanelController(arGameObject.GetComponent<ARProjectController>());

            name = "AdminPanel";
        }

        public void Initialize()
        {
            // Without this guard, a second call would register every click handler again and fire
            // each action twice.
            if (initialized)
                return;
            initialized = true;

            // The root is found by walking the current parents, so the panel should already be in
            // its final tree when this runs.
            EnableAutoClose();

            testerIdField = this.Q<TextField>("TesterIdField");
            cloudIdField = this.Q<TextField>("CloudIdField");
            galleryToggle = this.Q<Toggle>("AdminGalleryToggle");
            modelScreenButton = this.Q<Button>("ARModelScreenButton");


            var cropPanel = this.Q("VideoCrop");
            var cropStartButton = cropPanel.Q<Button>("VideoCropButton");
            cropRemoveButton = cropPanel.Q<Button>("VideoResetButton");
            clearThumbnailButton = this.Q<Button>("ClearThumbnailButton");

            var copyCloudIdButton = this.Q<Button>("CopyCloudId");
            var setTesterIdButton = this.Q<Button>("SetTesterID");
            var extractGpxButton = this.Q<Button>("ExtractGpxButton");

            galleryToggle.RegisterValueChangedCallback(OnGalleryToggleChanged);
            copyCloudIdButton.clicked += () => GUIUtility.systemCopyBuffer = cloudIdField.value;
            setTesterIdButton.clicked += OnTesterIdChanged;
            extractGpxButton.clicked += OnExtractGpxButtonClicked;
            cropStartButton.clicked += OnCropStartClicked;
            cropRemoveButton.clicked += OnCropRemoveClicked;
            clearThumbnailButton.clicked += OnThumbnailClearClicked;

            // Example: when a project with cloud id "abc" is loaded on the cutting screen, this is
            // true. On the projects list, or with no cloud id, the id, tester and model editor
            // groups are hidden.
            var isLocalModel = !string.IsNullOrEmpty(controller.CloudId) && Screen is not ProjectsScreen;
            cloudIdField.parent.SetDisplay(isLocalModel);
            testerIdField.parent.SetDisplay(isLocalModel);
            modelScreenButton.parent.SetDisplay(isLocalModel);
            cropPanel.SetDisplay(Screen is CuttingScreen);
            clearThumbnailButton.parent.SetDisplay(Screen is SummaryScreen);

            if (isLocalModel)
            {
                // SetValueWithoutNotify is used so that filling in the stored values does not
                // trigger the change callbacks. For the gallery toggle, this avoids writing the
                // same value back to settings.
                cloudIdField.SetValueWithoutNotify(controller.CloudId);
                testerIdField.SetValueWithoutNotify(controller.TesterId);
            }

            galleryToggle.SetValueWithoutNotify(controller.GalleryToggle);
            modelScreenButton.clicked += () => { OpenScreen?.Invoke(ScreenStep.ModelEditor); };



            // --- North / GPS debug tools ---

            var showDebugCompassArrowsToggle = this.Q<Toggle>("ShowDebugCompassArrowsToggle");
            showDebugCompassArrowsToggle.parent.SetDisplay(isLocalModel);
            // The value is assigned before the callback is registered, so setting it up fires
            // neither the static update nor NorthDebugToolsChanged.
            showDebugCompassArrowsToggle.value = IsCompassDebugModeEnabled;
            showDebugCompassArrowsToggle.RegisterValueChangedCallback(evt =>
            {
                IsCompassDebugModeEnabled = evt.newValue;
                NorthDebugToolsChanged?.Invoke();
            });
            var saveGpxButton = this.Q<Button>("SaveGPXButton");

            saveGpxButton.clicked += OnSaveProjectGpxButtonClicked;
            showDebugCompassArrowsToggle.parent.SetDisplay(isLocalModel);

            var openGpxStudioButton = this.Q<Button>("OpenGpxStudioButton");
            // The URL is built at click time, so it uses the target GPS point current when the
            // button is pressed.
            openGpxStudioButton.clicked += () => Application.OpenURL(controller.BuildGpxStudioUrl());
            openGpxStudioButton.parent.SetDisplay(isLocalModel);

            var openGoogleMapsButton = this.Q<Button>("OpenGoogleMapsButton");
            openGoogleMapsButton.clicked += () => Application.OpenURL(controller.BuildGoogleMapsUrl());

            var openMapyCzButton = this.Q<Button>("OpenMapyCzButton");
            openMapyCzButton.clicked += () => Application.OpenURL(controller.BuildMapyCzUrl());


        }

        private void OnSaveProjectGpxButtonClicked()
        {
            // The GPX file is written even when no dialog follows.
            var exportPath = controller.SaveGpxToFolder();
            // don't show dialog on splash (there is no Screen set)
            if(Screen != null)
            {
            var simpleDialog = SimpleDialog.Create("GPX File exported", "Path: " + exportPath, new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, "OK", (d) =>
            {
                Screen.HideDialog(d);
            }));
            Screen.ShowDialog(simpleDialog);
            }


        }

        /// <summary>
        /// Called each time the panel is shown. The reset button is enabled only while the cutting
        /// screen has a crop, because the crop can change between openings.
        /// </summary>
        public void OnDisplay()
        {
            if (Screen is CuttingScreen cutScreen)
            {
                cropRemoveButton.SetEnabled(cutScreen.HasCrop());
            }
        }

        private void OnGalleryToggleChanged(ChangeEvent<bool> e)
        {
            // The setting is saved before listeners are notified, so they read the new value if
            // they query the controller.
            controller.GalleryToggle = e.newValue;
            GalleryToggleChanged?.Invoke(e.newValue);
        }

        private void OnThumbnailClearClicked()
        {
            ClearThumbnail?.Invoke();
        }

        private void OnCropStartClicked()
        {
            if (Screen is CuttingScreen cutScreen)
            {
                // Enter interactive crop mode:
                // shows the grab/edit handles so the user can drag crop edges directly on the video.
                // The AdminPanel is then closed so the player can interact with ARView.
                cutScreen.ChangeDisplayCrop();
                // The parent holds the "active" class, and removing it is the same close path that
                // the outside press handler uses.
                parent?.RemoveFromClassList("active");
            }
        }

        private void OnCropRemoveClicked()
        {
            if (Screen is CuttingScreen cutScreen)
            {
                cutScreen.RemoveCrop();
                cropRemoveButton.SetEnabled(false);
            }
        }

        /// <summary>
        /// The whole body is inside try/catch because an async void method gives callers no task to
        /// observe failures on. The catch also removes the loading overlay.
        /// </summary>
        private async void OnTesterIdChanged()
        {
            try
            {
                var testerFirebaseId = testerIdField.value?.Trim();
                // Blank or whitespace-only input is ignored before any state changes.
                if (string.IsNullOrEmpty(testerFirebaseId))
                    return;

                Screen?.ShowFullScreenLoading(I18n.Ugc.Get("summaryScreenRouteLoadingFromCloud"));
                var result = await controller.TesterIdChangedAsync(testerFirebaseId,
                    progress =>
                    {
                        // Progress is clamped to 0..1 and scaled to a whole percentage, so 0.456
                        // shows about "46 %" and any value above 1 shows "100 %".
                        var p = VTMath.RoundToInt(100f * Mathf.Clamp01(progress));
                        Screen?.ShowFullScreenLoadingProgress($"{p} %");
                    });

                Screen?.HideFullScreenLoading();
                switch (result)
                {
                    case TesterIdResultState.Success:
                        // Refresh the current screen
                        Screen?.gameObject.SetActive(false);
                        // Deactivating and then reactivating the GameObject makes Unity run its
                        // disable and enable handling again on the screen.
                        Screen?.gameObject.SetActive(true);
                        break;
                    case TesterIdResultState.LoadFromCloudFailed:
                        // Each failure state gets its own message. Both dialogs offer only a
                        // button that goes to the projects screen.
                        ShowLoadProjectFailureDialog(I18n.Ugc.Get("summaryScreenLoadFromCloudFailDialog"));
                        break;
                    case TesterIdResultState.LoadProjectFailed:
                        ShowLoadProjectFailureDialog(I18n.Ugc.Get("importDialogProjectErrorTitle"));
                        break;
                }
            }
            catch (Exception e)
            {
                Screen?.HideFullScreenLoading();
                Debug.LogError(e);
                Log.Error(e.Message);
            }
        }

        private void OnExtractGpxButtonClicked()
        {
            // The export runs without any Screen, but the summary is shown only when a Screen
            // exists and at least one file was exported or failed. A 0/0 result stays silent.
            var (exported, failed) = controller.ExtractGpx();

            if (Screen != null)
            {
                if (exported > 0 || failed > 0)
                {
                    var dialog = SimpleDialog.Create("GPX Export", $"Exported: {exported}, failed: {failed}",
                        new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, "OK", (d) => Screen.HideDialog(d))
                    );
                    Screen.ShowDialog(dialog);
                }
            }
        }

        private void ShowLoadProjectFailureDialog(string message)
        {
            // The button callback goes to the projects screen and does not hide the dialog here.
            var simpleDialog = SimpleDialog.Create(message, null, new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, I18n.Ugc.Get("importDialogProjectErrorButton"), UIController.Instance.ShowProjectsScreen));
            Screen?.ShowDialog(simpleDialog);
        }

        private void EnableAutoClose()
        {
            globalRoot = GetGlobalRoot();
            // Registering on the topmost element in the TrickleDown phase lets the handler see
            // every press before the clicked element handles it, even if that element stops
            // propagation.
            globalRoot.RegisterCallback<MouseDownEvent>(
                evt =>
                {
                    // A target that is not a VisualElement becomes null, which counts as outside
                    // and closes the panel.
                    if (!IsInPanel(evt.target as VisualElement, this))
                    {
                        parent?.RemoveFromClassList("active");
                    }
                }, TrickleDown.TrickleDown);
        }

        private VisualElement globalRoot;

        /// <summary>
        /// Walks up the ancestors of the pressed element. It returns true if it meets this panel or
        /// any other AdminPanel, so a press inside a different admin panel also leaves this one
        /// open.
        /// </summary>
        private static bool IsInPanel(VisualElement element, AdminPanel target)
        {
            for (VisualElement current = element; current != null; current = current.parent)
            {
                if (current is AdminPanel panel && panel != target || current == target)
                {
                    return true;
                }
            }

            return false;
        }

        private VisualElement GetGlobalRoot()
        {
            // If the panel has no parent yet, the panel itself is returned as the root.
            VisualElement current = this;
            while (current.parent != null)
            {
                current = current.parent;
            }

            return current;
        }
    }
}
