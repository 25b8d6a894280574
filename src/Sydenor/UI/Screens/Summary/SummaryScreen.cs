/*
 * Drives the summary step of a route project: it binds elements of a UI Toolkit tree to fields and
 * shows route statistics, readiness checks, the thumbnail, publish and access state, and cloud
 * save controls. SummaryScreenController holds the project data and does the loading, saving,
 * publishing and access changes. This screen forwards user edits and button clicks to it and reads
 * its properties back to refresh the views. Long operations report progress through UpdateProgress
 * to the full-screen loading overlay. LoadViews must run before any Update or dialog method that
 * touches element fields, since it is the only place they are assigned.
 */
using System;
using Sydenor.Backend;
using Sydenor.Backend.Project.Remote.Model;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Screens.Common.ContentMenu;
using Sydenor.UI.Screens.Summary.Widgets;
using SydenorLib.Maths;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Summary
{
    public class SummaryScreen : UIScreen, IRemoteProjectScreen
    {
        /// <summary>
        /// Serialized in the Unity inspector.
        /// </summary>
        [SerializeField] private VisualTreeAsset setTesterIdtDialogAsset;

        /// <summary>
        /// Source of every value this screen displays and target of every edit; created in
        /// Initialize.
        /// </summary>
        private SummaryScreenController controller;

        /// <summary>
        /// Fully qualified so the field type is the ContentMenu class, not the namespace of the
        /// same name.
        /// </summary>
        private Sydenor.UI.Screens.Common.ContentMenu.ContentMenu contentMenu;

        private Label projectNameLabel;

        private TextField routeNameField;
        private TextField routeDescriptionField;

        private Button openImageButton;
        private VisualElement previewBox;

        private RouteTile smallTile;
        private RouteTile largeTile;

        private Label distanceValue;
        private Label climbValue;
        private Label modelsCount;
        private Label segmentsCount;

        /// <summary>
        /// Each status line holds Icon and Value children tagged with the classes right and wrong;
        /// the Update methods show one set and hide the other.
        /// </summary>
        private VisualElement laneDefinedLine;
        private VisualElement lightingDefinedLine;
        private VisualElement modelsDefinedLine;
        private VisualElement segmentsDefinedLine;
        private VisualElement thumbnailLine;
        /// <summary>
        /// Takes the layout place of the last-submitted label whenever that label is hidden.
        /// </summary>
        private VisualElement lastSubmittedSpacer;

        private Button tryButton;
        private Button submitButton;

        private VisualElement routeInfo;
        private Button routeDetailButton;
        private Label routeAccessTypeLabel;
        private VisualElement routeAccessInfoImage;
        private Button routeAccessChangeButton;

        private Button saveOnCloudButton;
        private Button loadFromCloudButton;
        private Label cloudSaveTimestamp;
        private Label lastCloudSaveHelpLabel;

        private Label lastSubmittedLabel;

        /// <summary>
        /// Satisfies IRemoteProjectScreen by reading the id from the controller.
        /// </summary>
        public string CurrentProjectId => controller.ProjectId;

        /// <summary>
        /// Base initialization runs first; the controller is then constructed and handed this
        /// screen.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            controller = new SummaryScreenController(this);
        }

        /// <summary>
        /// Removing the handler before adding it keeps a single subscription even if OnEnable runs
        /// again without OnDisable in between. Nothing is subscribed when AdminView is null.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            if (AdminView != null)
            {
                AdminView.ClearThumbnail -= ClearThumbnails;
                AdminView.ClearThumbnail += ClearThumbnails;   
            }
        }

        /// <summary>
        /// Unsubscribes before base teardown so ClearThumbnails is not called on a disabled screen.
        /// </summary>
        protected override void OnDisable()
        {
            if (AdminView != null)
            {
                AdminView.ClearThumbnail -= ClearThumbnails;  
            }
            base.OnDisable();
        }

        /// <summary>
        /// The loading overlay is shown first; the controller then loads the project and reports
        /// progress through UpdateProgress, which writes a percentage into that overlay.
        /// </summary>
        public void LoadProject(string projectId, bool forceReload)
        {
            ShowFullScreenLoading();
            controller.LoadProject(projectId, UpdateProgress);
        }

        /// <summary>
        /// Hides the loading overlay shown by LoadProject before showing the error. The dialog has
        /// a title and no message. Its single button returns the user to the projects screen.
        /// </summary>
        public void ShowErrorOpeningProjectDialog()
        {
            HideFullScreenLoading();
            SimpleDialog projectErrorDialog = SimpleDialog.Create(
                I18n.Ugc.Get("importDialogProjectErrorTitle"),
                null,
                new SimpleDialog.ButtonDefinition(
                    SimpleDialog.ButtonStyle.Neutral,
                    I18n.Ugc.Get("importDialogProjectErrorButton"),
                    UIController.Instance.ShowProjectsScreen
                )
            );
            ShowDialog(projectErrorDialog);
        }

        /// <summary>
        /// Looks up every element this screen uses, wires callbacks and then asks the controller to
        /// reload its data. Most lookups go through previewBox, so renaming an element in the
        /// layout breaks the matching query here.
        /// </summary>
        protected override void LoadViews()
        {
            base.LoadViews();

            contentMenu = new Sydenor.UI.Screens.Common.ContentMenu.ContentMenu(root.Q("ContentMenu"), ScreenStep.Summary);

            projectNameLabel = root.Q<Label>("ProjectNameLabel");

            routeNameField = root.Q<TextField>("RouteNameField");
            routeDescriptionField = root.Q<TextField>("RouteDescriptionField");

            openImageButton = root.Q<Button>("UploadImageButton");
            previewBox = root.Q("PreviewBox");

            // RouteTile wraps an existing element; both tiles receive the same data in
            // UpdateProjectData.
            smallTile = new RouteTile(previewBox.Q("SmallTile"));
            largeTile = new RouteTile(previewBox.Q("LargeTile"));

            // Each statistic line is found by its own name, and its Label named Value holds the
            // number.
            distanceValue = previewBox.Q("DistanceLine").Q<Label>("Value");
            climbValue = previewBox.Q("AscendedLine").Q<Label>("Value");

            modelsCount = previewBox.Q("ModelsLine").Q<Label>("Value");
            segmentsCount = previewBox.Q("SegmentsLine").Q<Label>("Value");

            laneDefinedLine = previewBox.Q("LaneGeometryLine");
            lightingDefinedLine = previewBox.Q("LightingLine");
            modelsDefinedLine = previewBox.Q("ModelsLine");
            segmentsDefinedLine = previewBox.Q("SegmentsLine");
            thumbnailLine = previewBox.Q("ThumbnailLine");

            lastSubmittedSpacer = root.Q("LastSubmittedSpacer");

            routeInfo = previewBox.Q("RouteInfo");
            routeDetailButton = routeInfo.Q<Button>("RouteDetailButton");

            VisualElement accessLine = routeInfo.Q("RouteAccess");
            routeAccessTypeLabel = accessLine.Q<Label>("ValueLabel");
            routeAccessInfoImage = accessLine.Q<VisualElement>("InfoImage");
            routeAccessChangeButton = accessLine.Q<Button>("ChangeButton");

            tryButton = root.Q<Button>("TryButton");
            tryButton.clicked += TryInRide;

            submitButton = root.Q<Button>("SubmitButton");
            
            tryButton = root.Q<Button>("TryButton");

            saveOnCloudButton = root.Q<Button>("SaveButton");
            loadFromCloudButton = root.Q<Button>("LoadButton");
            cloudSaveTimestamp = root.Q<Label>("LastCloudSaveTimestampLabel");
            lastCloudSaveHelpLabel = root.Q<Label>("LastCloudSaveHelpLabel");

            lastSubmittedLabel = root.Q<Label>("LastSubmittedLabel");
            lastCloudSaveHelpLabel.text = I18n.Ugc.Get("summaryScreenLastCloudSaveTip");

            // User edits reach the controller here. UpdateProjectData fills these fields with
            // SetValueWithoutNotify, so loading data does not fire these callbacks.
            routeNameField.RegisterValueChangedCallback(evt => OnRouteNameChanged(evt.newValue));
            routeDescriptionField.RegisterValueChangedCallback(evt => OnRouteDescriptionChanged(evt.newValue));

            // The wrong-state label is selected by name Value and class wrong. Hovering underlines
            // its localized text with a rich-text u tag and leaving restores it, so it reads as a
            // link. Clicking opens the editor step where the problem can be fixed.
            var laneError = laneDefinedLine.Q<Label>("Value", "wrong");
            laneError.RegisterCallback<PointerEnterEvent>(_ => laneError.text = $"<u>{I18n.Ugc.Get("summaryScreenParamNok")}</u>");
            // The null-coalescing fallback keeps the label text from being set to null when the
            // key lookup returns null.
            laneError.RegisterCallback<PointerLeaveEvent>(_ => laneError.text = I18n.Ugc.Get("summaryScreenParamNok") ?? "");
            laneError.AddManipulator(new Clickable(() => { contentMenu.NavigateToStep(ScreenStep.LaneWidth); }));

            var lightingError = lightingDefinedLine.Q<Label>("Value", "wrong");
            lightingError.RegisterCallback<PointerEnterEvent>(_ => lightingError.text = $"<u>{I18n.Ugc.Get("summaryScreenParamNok")}</u>");
            lightingError.RegisterCallback<PointerLeaveEvent>(_ => lightingError.text = I18n.Ugc.Get("summaryScreenParamNok") ?? "");
            lightingError.AddManipulator(new Clickable(() => { contentMenu.NavigateToStep(ScreenStep.Lighting); }));

            var modelsError = modelsDefinedLine.Q<Label>("Value", "wrong");
            // The models line uses its own message key, for too many models, instead of the
            // generic not-ok text.
            modelsError.RegisterCallback<PointerEnterEvent>(_ => modelsError.text = $"<u>{I18n.Ugc.Get("summaryScreenDenseModels")}</u>");
            modelsError.RegisterCallback<PointerLeaveEvent>(_ => modelsError.text = I18n.Ugc.Get("summaryScreenDenseModels") ?? "");
            modelsError.AddManipulator(new Clickable(() => { contentMenu.NavigateToStep(ScreenStep.Models); }));

            var segmentsError = segmentsDefinedLine.Q<Label>("Value", "wrong");
            segmentsError.RegisterCallback<PointerEnterEvent>(_ => segmentsError.text = $"<u>{I18n.Ugc.Get("summaryScreenParamNok")}</u>");
            segmentsError.RegisterCallback<PointerLeaveEvent>(_ => segmentsError.text = I18n.Ugc.Get("summaryScreenParamNok") ?? "");
            segmentsError.AddManipulator(new Clickable(() => { contentMenu.NavigateToStep(ScreenStep.Segments); }));

            // The thumbnail label gets the hover underline but no click handler; the thumbnail is
            // set on this screen through the upload button.
            var thumbnailError = thumbnailLine.Q<Label>("Value", "wrong");
            thumbnailError.RegisterCallback<PointerEnterEvent>(_ => thumbnailError.text = $"<u>{I18n.Ugc.Get("summaryScreenParamNok")}</u>");
            thumbnailError.RegisterCallback<PointerLeaveEvent>(_ => thumbnailError.text = I18n.Ugc.Get("summaryScreenParamNok") ?? "");

            // Route detail and access change are handled entirely by the controller.
            routeDetailButton.clicked += controller.OpenRouteDetailUrl;
            routeAccessChangeButton.clicked += controller.ShowChangeRouteAccessDialog;

            openImageButton.clicked += LoadThumbnailFile;

            submitButton.clicked += ShowSubmitConfirmationDialog;

            saveOnCloudButton.clicked += SaveOnCloud;
            loadFromCloudButton.clicked += LoadFromCloud;

            // The screen opens behind the loading overlay while the controller reloads, with
            // progress shown through UpdateProgress.
            ShowFullScreenLoading();
            controller.OnScreenReloaded(UpdateProgress);
        }

        /// <summary>
        /// The IsPublished class is set exactly when the controller does not allow thumbnail
        /// upload, so style sheets can change the layout for that state.
        /// </summary>
        public void UpdateStates()
        {
            root.SetClass("IsPublished", !controller.AllowThumbnailUpload);
        }

        /// <summary>
        /// The load button is enabled, and the timestamp shown, only when the controller reports a
        /// cloud save. The label uses visible rather than display, so it keeps its layout space
        /// when hidden. Its text is updated only when a save exists, so otherwise it keeps its old
        /// text while hidden.
        /// </summary>
        public void UpdateCloudLoadButtonStatus()
        {
            loadFromCloudButton.SetEnabled(controller.CloudSaveFileAvailable);
            cloudSaveTimestamp.visible = controller.CloudSaveFileAvailable;
            if (controller.CloudSaveFileAvailable)
            {
                cloudSaveTimestamp.text = I18n.Ugc.Get("summaryScreenRouteCloudSaveLastSync")
                    + " "
                    + FormatTimestamp(controller.CloudSaveFileTimestamp);
            }
        }

        /// <summary>
        /// Async void because it is a click handler. After the save finishes, the load button and
        /// timestamp are refreshed so a newly created save becomes loadable.
        /// </summary>
        private async void SaveOnCloud()
        {
            await controller.SaveOnCloud();
            UpdateCloudLoadButtonStatus();
        }

        /// <summary>
        /// The latest cloud save is downloaded behind the loading overlay before the user is asked
        /// anything. The confirmation then shows that save's timestamp. Only YES applies it,
        /// through controller.LoadFromCloud, with progress routed to UpdateProgress. NO just closes
        /// the dialog.
        /// </summary>
        private async void LoadFromCloud()
        {
            ShowFullScreenLoading();
            await controller.TryDownloadLastCloudSave();
            HideFullScreenLoading();

            var loadFromCloudDialog = SimpleDialog.Create(
                I18n.Ugc.Get("summaryScreenRouteCloudLoadWarnTitle"),
                string.Format(I18n.Ugc.Get("summaryScreenRouteCloudLoadWarnMessage"),
                    FormatTimestamp(controller.CloudSaveFileTimestamp) + Environment.NewLine),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, "YES", d =>
                {
                    HideDialog(d);
                    controller.LoadFromCloud(UpdateProgress);
                }),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, "NO", HideDialog));
            ShowDialog(loadFromCloudDialog);
        }

        /// <summary>
        /// Informational dialog with one confirm button that only closes it.
        /// </summary>
        public void ShowThumbnailWarnDialog()
        {
            var thumbnailWarnDialog = SimpleDialog.Create(
                I18n.Ugc.Get("summaryScreenRouteThumbnailWarnTitle"),
                I18n.Ugc.Get("summaryScreenRouteThumbnailWarnMessage"),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, I18n.Ugc.Get("confirm").ToUpper(), HideDialog));

            ShowDialog(thumbnailWarnDialog);
        }

        /// <summary>
        /// Async void wrapper so a dialog callback can start publishing without awaiting it.
        /// </summary>
        private async void PublishRoute()
        {
            await controller.PublishRoute();
        }

        /// <summary>
        /// The message key depends on AllowThumbnailUpload: the Published variant when it is true,
        /// the plain one when it is false. On confirm, publishing starts and the dialog closes
        /// right away, without waiting for the publish to finish.
        /// </summary>
        public void ShowSubmitConfirmationDialog()
        {
            var errorDialog = SimpleDialog.Create(
                I18n.Ugc.Get("summaryScreenPublishRouteTitle"),
                I18n.Ugc.Get(controller.AllowThumbnailUpload ? "summaryScreenPublishRouteInfoPublished" : "summaryScreenPublishRouteInfo"),

                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, I18n.Ugc.Get("cancel").ToUpper(), HideDialog), 
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Active, I18n.Ugc.Get("confirm").ToUpper(), d =>
                {
                    PublishRoute();
                    HideDialog(d);
                })
            );

            ShowDialog(errorDialog);
        }

        /// <summary>
        /// Confirmation before switching the route to private. The action button uses the
        /// destructive style. The controller call passes default as its argument and is not
        /// awaited, so the dialog closes before the change completes.
        /// </summary>
        public void ShowMakeRoutePrivateDialog()
        {
            var errorDialog = SimpleDialog.Create(
                I18n.Ugc.Get("summaryScreenRouteMakePrivateDialogTitle"),
                I18n.Ugc.Get("summaryScreenRouteMakePrivateDialogText"),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Destructive, I18n.Ugc.Get("summaryScreenRouteAccessMakePrivate").ToUpper(), d =>
                {
                    HideDialog(d);
                    controller.MakeRoutePrivateAsync(default);
                }),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, I18n.Ugc.Get("cancel").ToUpper(), HideDialog)
            );

            ShowDialog(errorDialog);
        }

        /// <summary>
        /// Mirror of ShowMakeRoutePrivateDialog for making the route public, also with a
        /// destructive-style action button and a call that is not awaited.
        /// </summary>
        public void ShowMakeRoutePublicDialog()
        {
            var errorDialog = SimpleDialog.Create(
                I18n.Ugc.Get("summaryScreenRouteMakePublicDialogTitle"),
                I18n.Ugc.Get("summaryScreenRouteMakePublicDialogText"),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Destructive, I18n.Ugc.Get("summaryScreenRouteAccessMakePublic").ToUpper(), d =>
                {
                    HideDialog(d);
                    controller.MakeRoutePublicAsync(default);
                }),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, I18n.Ugc.Get("cancel").ToUpper(), HideDialog)
            );

            ShowDialog(errorDialog);
        }

        /// <summary>
        /// Plain error dialog whose single button only closes it.
        /// </summary>
        public void ShowChangeRouteAccessFailedDialog()
        {
            var errorDialog = SimpleDialog.Create(
                I18n.Ugc.Get("changeRouteAccessFailedDialogTitle"),
                I18n.Ugc.Get("changeRouteAccessFailedDialogMessage"),
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, I18n.Ugc.Get("changeRouteAccessFailedDialogButton"), HideDialog)
            );

            ShowDialog(errorDialog);
        }

        /// <summary>
        /// Copies all controller data into the views. It must run after LoadViews and after the
        /// controller has data. Both tiles get the same title, distance, climb and profile. Climb
        /// goes through the same FormatDistance as distance.
        /// </summary>
        public void UpdateProjectData()
        {
            projectNameLabel.text = controller.ProjectName;
            routeNameField.SetValueWithoutNotify(controller.RouteName);
            routeDescriptionField.SetValueWithoutNotify(controller.RouteDescription);

            smallTile.SetTitle(controller.RouteName);
            smallTile.SetRouteData(controller.RouteDistance, controller.RouteClimb);
            smallTile.SetProfileData(controller.ProfilePointData, controller.RouteClimb);

            largeTile.SetTitle(controller.RouteName);
            largeTile.SetRouteData(controller.RouteDistance, controller.RouteClimb);
            largeTile.SetProfileData(controller.ProfilePointData, controller.RouteClimb);

            distanceValue.text = FormatDistance(controller.RouteDistance);
            climbValue.text = FormatDistance(controller.RouteClimb);

            modelsCount.text = controller.ModelsCount.ToString();
            segmentsCount.text = controller.SegmentsCount.ToString();

            UpdateCloudLoadButtonStatus();
            // For each readiness check, the right icon and value are shown when the check passes
            // and the wrong ones when it fails, so exactly one pair is visible.
            laneDefinedLine.Q("Icon", "right").SetDisplay(controller.LaneDefined);
            laneDefinedLine.Q("Icon", "wrong").SetDisplay(!controller.LaneDefined);
            laneDefinedLine.Q("Value", "right").SetDisplay(controller.LaneDefined);
            laneDefinedLine.Q("Value", "wrong").SetDisplay(!controller.LaneDefined);

            lightingDefinedLine.Q("Icon", "right").SetDisplay(controller.LightingDefined);
            lightingDefinedLine.Q("Icon", "wrong").SetDisplay(!controller.LightingDefined);
            lightingDefinedLine.Q("Value", "right").SetDisplay(controller.LightingDefined);
            lightingDefinedLine.Q("Value", "wrong").SetDisplay(!controller.LightingDefined);

            // The models line has no right Value toggled here; its count label from modelsCount is
            // the success text.
            modelsDefinedLine.Q("Icon", "right").SetDisplay(controller.ModelsInLimits);
            modelsDefinedLine.Q("Icon", "wrong").SetDisplay(!controller.ModelsInLimits);
            modelsDefinedLine.Q("Value", "wrong").SetDisplay(!controller.ModelsInLimits);

            segmentsDefinedLine.Q("Icon", "right").SetDisplay(controller.HasSegments);
            segmentsDefinedLine.Q("Icon", "wrong").SetDisplay(!controller.HasSegments);
            segmentsDefinedLine.Q("Value", "right").SetDisplay(controller.HasSegments);
            segmentsDefinedLine.Q("Value", "wrong").SetDisplay(!controller.HasSegments);

            bool haveThumbnails = false;
            lastSubmittedLabel.SetDisplay(haveThumbnails);
            lastSubmittedSpacer.SetDisplay(!haveThumbnails);

            UpdatePublishedDate();
            UpdateRouteInfo();
            UpdateThumbnail();
            // Try and submit are enabled according to the controller's CanTryInRide and CanSubmit.
            tryButton.SetEnabled(controller.CanTryInRide);
            submitButton.SetEnabled(controller.CanSubmit);
        }

        /// <summary>
        /// Does nothing when no publish info is available. With info but no submit time, the label
        /// is hidden. Otherwise the stored string is parsed with DateTime.Parse under the current
        /// culture, and only the date part is shown as day.month.year, for example 07.03.2024.
        /// </summary>
        public void UpdatePublishedDate()
        {
            if (controller.PublishInfoAvailable)
            {
                if (controller.CloudSubmitTimeTimestamp == null)
                {
                    lastSubmittedLabel.SetDisplay(false);
                }
                else
                {
                    var lastSubmitted = DateTime.Parse(controller.CloudSubmitTimeTimestamp);
                    lastSubmittedLabel.text = I18n.Ugc.Get("summaryScreenLastSubmitted")
                        + " "
                        + lastSubmitted.Date.ToString("dd.MM.yyyy");
                }
            }
        }

        /// <summary>
        /// Route info is shown only when publish info exists. A deactivated route hides the detail
        /// and change buttons and shows the inactive text and tooltip in the negative color.
        /// Otherwise the access type picks the label text, tooltip, color and change-button action.
        /// </summary>
        public void UpdateRouteInfo()
        {
            routeInfo.SetDisplay(controller.PublishInfoAvailable);
            
            var inactiveRoute = controller.IsRouteDeactivated;
            routeDetailButton.SetDisplay(!inactiveRoute);
            routeAccessChangeButton.SetDisplay(!inactiveRoute);

            if (inactiveRoute)
            {
                var inactiveMessage = I18n.Ugc.Get("summaryScreenRouteAccessInfoInactive");
                routeAccessTypeLabel.text = I18n.Ugc.Get("routeAccessTypeInactive");
                routeAccessTypeLabel.tooltip = inactiveMessage;
                routeAccessTypeLabel.style.color = TextColors.Negative.ToColor();
                routeAccessInfoImage.tooltip = inactiveMessage;
                routeAccessInfoImage.style.unityBackgroundImageTintColor = TextColors.Negative.ToColor();
            }
            else if (controller.TryGetRouteAccessType(out var accessType))
            {
                // Both style classes are removed before one is added back, so the button never
                // carries both default and alternative.
                routeAccessTypeLabel.text = accessType.Value.GetLocalizedString();
                routeAccessChangeButton.RemoveFromClassList("default");
                routeAccessChangeButton.RemoveFromClassList("alternative");
                // Private and Protected both offer Make Public with the subtle color; only Public
                // offers Make Private, shown in the positive color.
                if (accessType == RouteAccessType.Private)
                {
                    var message = I18n.Ugc.Get("summaryScreenRouteAccessInfoPrivate");
                    routeAccessTypeLabel.tooltip = message;
                    routeAccessTypeLabel.style.color = TextColors.Subtle.ToColor();
                    routeAccessInfoImage.tooltip = message;
                    routeAccessInfoImage.style.unityBackgroundImageTintColor = TextColors.Subtle.ToColor();
                    routeAccessChangeButton.text = I18n.Ugc.Get("summaryScreenRouteAccessMakePublic").ToUpper();
                    routeAccessChangeButton.AddToClassList("default");
                }
                else if (accessType == RouteAccessType.Protected)
                {
                    var message = I18n.Ugc.Get("summaryScreenRouteAccessInfoProtected");
                    routeAccessTypeLabel.tooltip = message;
                    routeAccessTypeLabel.style.color = TextColors.Subtle.ToColor();
                    routeAccessInfoImage.tooltip = message;
                    routeAccessInfoImage.style.unityBackgroundImageTintColor = TextColors.Subtle.ToColor();
                    routeAccessChangeButton.text = I18n.Ugc.Get("summaryScreenRouteAccessMakePublic").ToUpper();
                    routeAccessChangeButton.AddToClassList("default");
                }
                else if (accessType == RouteAccessType.Public)
                {
                    var message = I18n.Ugc.Get("summaryScreenRouteAccessInfoPublic");
                    routeAccessTypeLabel.tooltip = message;
                    routeAccessTypeLabel.style.color = TextColors.Positive.ToColor();
                    routeAccessInfoImage.tooltip = message;
                    routeAccessInfoImage.style.unityBackgroundImageTintColor = TextColors.Positive.ToColor();
                    routeAccessChangeButton.text = I18n.Ugc.Get("summaryScreenRouteAccessMakePrivate").ToUpper();
                    routeAccessChangeButton.AddToClassList("alternative");
                }
            }

            // Runs in every branch, including when TryGetRouteAccessType fails and the label keeps
            // its previous text and tooltip.
            TooltipCreation(routeAccessTypeLabel);
            TooltipCreation(routeAccessInfoImage);
        }

        /// <summary>
        /// Passes a localized tooltip explaining why the start/finish step is disabled in the
        /// content menu.
        /// </summary>
        public void DisableStartFinishStep()
        {
            string errorMessageStep = I18n.Ugc.Get("contentMenuDisabledStartFinishStepTooltip");
            contentMenu.DisableStartFinishStep(errorMessageStep);
        }

        /// <summary>
        /// Clamps the fraction to 0..1 before scaling. For example, 0.25 gives 25 and is shown as
        /// "25 %", while 1.4 is clamped to 1 and shown as "100 %".
        /// </summary>
        private void UpdateProgress(float percent)
        {
            int percentInt = VTMath.RoundToInt(100 * Mathf.Clamp01(percent));
            ShowFullScreenLoadingProgress($"{percentInt} %");
        }

        /// <summary>
        /// Handler for AdminView.ClearThumbnail, subscribed in OnEnable and removed in OnDisable.
        /// </summary>
        private void ClearThumbnails()
        {
            controller.ClearThumbnails();
        }

        /// <summary>
        /// The thumbnail check passes when the controller's texture is not null. The NoThumbnail
        /// class on previewBox lets styles react to a missing image. Both tiles receive the texture
        /// even when it is null.
        /// </summary>
        public void UpdateThumbnail()
        {
            thumbnailLine.Q("Icon", "right").SetDisplay(controller.ThumbnailTexture != null);
            thumbnailLine.Q("Icon", "wrong").SetDisplay(controller.ThumbnailTexture == null);
            thumbnailLine.Q("Value", "right").SetDisplay(controller.ThumbnailTexture != null);
            thumbnailLine.Q("Value", "wrong").SetDisplay(controller.ThumbnailTexture == null);

            previewBox.SetClass("NoThumbnail", controller.ThumbnailTexture == null);
            smallTile.SetThumbnail(controller.ThumbnailTexture);
            largeTile.SetThumbnail(controller.ThumbnailTexture);
        }

        /// <summary>
        /// The tile titles follow each keystroke. Try and submit are enabled again according to
        /// CanTryInRide and CanSubmit once the new name is stored.
        /// </summary>
        private void OnRouteNameChanged(string name)
        {
            smallTile.SetTitle(name);
            largeTile.SetTitle(name);
            controller.RouteName = name;
            tryButton.SetEnabled(controller.CanTryInRide);
            submitButton.SetEnabled(controller.CanSubmit);
        }

        private void OnRouteDescriptionChanged(string description)
        {
            controller.RouteDescription = description;
        }

        /// <summary>
        /// Uses the standard G format, short date plus long time in the current culture.
        /// </summary>
        static string FormatTimestamp(DateTime dateTime)
        {
            return dateTime.ToString("G");
        }

        /// <summary>
        /// Below 1000 m it shows whole metres, for example 850 gives "850 m". Below 10000 it shows
        /// kilometres with at most one decimal, for example 4200 gives "4.2 km" and 3000 gives "3
        /// km". From 10000 up it shows whole kilometres, for example 25600 gives "26 km".
        /// </summary>
        static string FormatDistance(float metres)
        {
            if (metres < 1000)
            {
                return $"{metres:0} m";
            }
            if (metres < 10000)
            {
                return $"{metres / 1000:0.#} km";
            }
            return $"{metres / 1000:0} km";
        }

        /// <summary>
        /// Opens an image picker starting at the user's desktop. A null or empty path, as on
        /// cancel, leaves the thumbnail unchanged; otherwise the controller takes the file and the
        /// views are refreshed.
        /// </summary>
        private void LoadThumbnailFile()
        {
            var path = OpenFileDialog.GetOpenImageFileDialogOSX(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            if (!string.IsNullOrEmpty(path))
            {
                controller.SetThumbnail(path);
                UpdateThumbnail();
            }
        }

        /// <summary>
        /// Handler for the try button, wired in LoadViews.
        /// </summary>
        private void TryInRide()
        {
            controller.TryInRide();
        }
    }
}
