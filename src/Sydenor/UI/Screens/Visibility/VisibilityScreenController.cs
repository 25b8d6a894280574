/*
 * Drives the route editing screen, which has four tabs over one shared AR scene: visibility
 * points, masking, object override and animation. The Mode property is the hub. Changing it may
 * close the model selection, swaps the AR manipulator attached to the screen, and decides which
 * controller Undo, Redo and the history buttons act on. RegisterCallbacks subscribes handlers on
 * the position, visibility, models, scene and animation controllers, and UnregisterCallbacks
 * removes them with null checks. These handlers keep keyframes, cursor, playback speed and history
 * controls in step with the scene. Assets are loaded as a project extra, and the gallery lists
 * only those tagged "mask object".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.Project;
using Sydenor.Backend.Video;
using Sydenor.TransformationTools;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Screens.Common.AR;
using Sydenor.UI.Screens.Common.ContentMenu;
using Sydenor.UI.Screens.Common.Timeline;
using Sydenor.UI.Shortcuts;
using Unity.VisualScripting;
using UnityEngine;

namespace Sydenor.UI.Screens.Visibility
{
    public class VisibilityScreenController : EditRouteScreenControllerBase
    {
        public enum TabMode
        {
            Visibility,
            Masking,
            ObjectOverride,
            Animation
        }

        private readonly VisibilityScreen screen;

        /// <summary>
        /// Both controllers are read through ProjectController on every access. They are null while
        /// ProjectController is null.
        /// </summary>
        public ARVisibilityController VisibilityController => ProjectController?.VisibilityController;
        public ARModelsController ModelsController => ProjectController?.ModelsController;
        private List<(ARAssetData asset, string file)> assets;
        private readonly ARAssetsManager assetsManager;

        public ARAssetData SelectedGalleryModel { get; private set; }

        /// <summary>
        /// The Masking and Animation tabs use no cursor offset. The Visibility and ObjectOverride
        /// tabs fall back to the base value.
        /// </summary>
        public override float TimelineCursorOffset
        {
            get
            {
                switch (Mode)
                {
                    case TabMode.Masking:
                    case TabMode.Animation:
                        return 0;
                    default:
                        return base.TimelineCursorOffset;
                }
            }
        }

        public ARAnimationController AnimationController { get; set; }

        private TabMode currentMode = TabMode.Visibility;

        public TabMode Mode
        {
            get => currentMode;
            set
            {
                // Setting the current mode again does nothing. This avoids reattaching
                // manipulators and clearing the animation selection.
                if (currentMode == value)
                    return;

                // The model selection survives only when entering Animation, or when going from
                // Animation back to Masking. For example, Masking to Animation keeps the
                // selection, Animation to Masking keeps it, and Masking to ObjectOverride closes
                // it.
                if ((value != TabMode.Animation) && (value != TabMode.Masking || currentMode != TabMode.Animation))
                {
                    ModelsController.CloseSelection();
                }

                currentMode = value;

                UpdateTabMode();
                // Resends the current distance and play state so the screen redraws for the new
                // tab.
                screen.CurrentDistanceChanged(ScenePositionController.TargetDistance, ScenePositionController.IsPlaying);
            }
        }

        /// <summary>
        /// Runs after the base constructor, and ModelsController must already be non-null here
        /// because it is dereferenced directly. It also adds the ARModelsControls and
        /// ARAnimationController components to the screen. This handler on SelectionChanged is
        /// separate from the screen handler attached in RegisterCallbacks.
        /// </summary>
        public VisibilityScreenController(VisibilityScreen screen) : base(screen)
        {
            this.screen = screen;
            assetsManager = Caliburn.Micro.IoC.Get<ARAssetsManager>();
            ModelsController.ReplaceAction = SetReplaceMode;
            screen.AddComponent<ARModelsControls>();
            AnimationController = screen.AddComponent<ARAnimationController>();
            AnimationController.StateChanged += OnAnimationStateChanged;
            ModelsController.SelectionChanged += OnSelectionChanged;
        }

        /// <summary>
        /// The selection handler is removed only if ModelsController still exists. The animation
        /// handler is removed without a check.
        /// </summary>
        public override void OnScreenDestroyed()
        {
            base.OnScreenDestroyed();
            if (ModelsController != null)
                ModelsController.SelectionChanged -= OnSelectionChanged;
            AnimationController.StateChanged -= OnAnimationStateChanged;
        }

        /// <summary>
        /// Toggling animation on or off switches between the Animation and Masking tabs. Because of
        /// the rule in the Mode setter, the selection is kept both ways.
        /// </summary>
        private void OnAnimationStateChanged(bool active)
        {
            Mode = active ? TabMode.Animation : TabMode.Masking;
        }

        /// <summary>
        /// In the Masking tab, the newly selected model becomes the animation controller's active
        /// model.
        /// </summary>
        private void OnSelectionChanged()
        {
            if (Mode == TabMode.Masking)
            {
                AnimationController.SelectedModelToActive();
            }
        }

        public void SetReplaceMode(bool active)
        {
            screen.ShowReplaceGalleryModels(active);
        }

        /// <summary>
        /// ObjectOverride and Masking share the models controller's undo history. Visibility and
        /// Animation each use their own.
        /// </summary>
        public override void Undo()
        {
            switch (Mode)
            {
                case TabMode.Visibility:
                    VisibilityController.Undo();
                    break;
                case TabMode.ObjectOverride:
                    ModelsController.Undo();
                    break;
                case TabMode.Masking:
                    ModelsController.Undo();
                    break;
                case TabMode.Animation:
                    AnimationController.Undo();
                    break;
            }
        }

        public override void Redo()
        {
            switch (Mode)
            {
                case TabMode.Visibility:
                    VisibilityController.Redo();
                    break;
                case TabMode.ObjectOverride:
                    ModelsController.Redo();
                    break;
                case TabMode.Masking:
                    ModelsController.Redo();
                    break;
                case TabMode.Animation:
                    AnimationController.Redo();
                    break;
            }
        }

        /// <summary>
        /// Order matters: the video, distance and speed are pushed to the screen before
        /// UpdateTabMode attaches a manipulator. The gallery is filled from the assets loaded in
        /// LoadAssets, and the loading overlay is hidden last.
        /// </summary>
        protected override void InitScreen()
        {
            base.InitScreen();
            UpdateDisplayOptions();
            screen.SetVideo(SceneController.TargetTexture);
            screen.SetRouteDistance(SceneController.TotalDistance);
            screen.UpdatePlaybackSpeed(ScenePositionController.PlaybackSpeed, ScenePositionController.RelativePlaybackSpeed);
            screen.CurrentDistanceChanged(ScenePositionController.TargetDistance, ScenePositionController.IsPlaying);
            screen.UpdateTimelinePoints();
            UpdateTabMode();
            UpdateHistoryControls();
            PopulateGallery();
            ObjectOutlineController.Clear();

            screen.HideFullScreenLoading();
        }

        /// <summary>
        /// Called when the scene changes its mask display. The toggle is enabled only when the 3D
        /// world is hidden and no model is being placed. While placing, mask models are forced
        /// visible and the toggle's checked state is left alone.
        /// </summary>
        private void OnShowMaskFromOutside(bool value)
        {
            screen.EnableMaskModelToggle(!SceneController.Show3DWorld && !ModelsController.PlaceMode);
            if (!ModelsController.PlaceMode)
            {
                screen.SetShowMaskModelToggle(value);
            }
            else
            {
                SceneController.ShowMaskModels = true;
            }
        }

        protected override void RegisterCallbacks()
        {
            base.RegisterCallbacks();
            ScenePositionController.PlayStateChanged += screen.PlayModeUpdate;
            ScenePositionController.TargetDistanceChanged += screen.CurrentDistanceChanged;
            ScenePositionController.PlaybackSpeedChanged += PlaybackSpeedChanged;

            VisibilityController.PointsChanged += screen.UpdateKeyframes;
            VisibilityController.HistoryChanged += HistoryChanged;

            ModelsController.HistoryChanged += HistoryChanged;
            ModelsController.ModelsChanged += screen.UpdateKeyframes;
            ModelsController.SelectionChanged += screen.UpdateKeyframesSelection;
            ModelsController.PointerManipulation += screen.UpdateCursor;
            // Restricts which models can be selected, depending on the tab.
            ModelsController.SetSelectionValidator(SelectionValidator);

            SceneController.MaskModelsModeChanged += OnShowMaskFromOutside;

            AnimationController.HistoryChanged += HistoryChanged;
            AnimationController.SelectionChanged += screen.UpdateKeyframesSelection;
        }

        protected override void UnregisterCallbacks()
        {
            base.UnregisterCallbacks();
            if (ScenePositionController != null)
            {
                ScenePositionController.PlayStateChanged -= screen.PlayModeUpdate;
                ScenePositionController.TargetDistanceChanged -= screen.CurrentDistanceChanged;
                ScenePositionController.PlaybackSpeedChanged -= PlaybackSpeedChanged;
            }

            if (VisibilityController != null)
            {
                VisibilityController.PointsChanged -= screen.UpdateKeyframes;
                VisibilityController.HistoryChanged -= HistoryChanged;
            }

            if (ModelsController != null)
            {
                ModelsController.HistoryChanged -= HistoryChanged;
                ModelsController.ModelsChanged -= screen.UpdateKeyframes;
                ModelsController.SelectionChanged -= screen.UpdateKeyframesSelection;
                ModelsController.PointerManipulation -= screen.UpdateCursor;
            }

            if (SceneController != null)
            {
                SceneController.MaskModelsModeChanged -= OnShowMaskFromOutside;
            }

            if (AnimationController != null)
            {
                AnimationController.HistoryChanged -= HistoryChanged;
                AnimationController.SelectionChanged -= screen.UpdateKeyframesSelection;
            }
        }

        /// <summary>
        /// In Masking, only models tagged "mask object" can be selected. In ObjectOverride, only
        /// untagged models can be selected. In both tabs null, which clears the selection, is
        /// accepted. In Visibility and Animation every model is rejected, including null.
        /// </summary>
        private bool SelectionValidator(ARModelEditor model)
        {
            return
                (Mode == TabMode.Masking &&
                 (model == null || model.HasTag("mask object"))) ||
                (Mode == TabMode.ObjectOverride &&
                 (model == null || !model.HasTag("mask object")))
                ;
        }

        private void PlaybackSpeedChanged(float speed)
        {
            screen.UpdatePlaybackSpeed(speed);
        }

        /// <summary>
        /// Shared by all three history sources. It refreshes keyframes and then the buttons for the
        /// current tab only.
        /// </summary>
        private void HistoryChanged()
        {
            screen.UpdateKeyframes();
            UpdateHistoryControls();
        }

        /// <summary>
        /// Keeps the undo and redo buttons bound to the same controller that Undo and Redo use for
        /// each tab.
        /// </summary>
        private void UpdateHistoryControls()
        {
            switch (Mode)
            {
                case TabMode.Visibility:
                    screen.UpdateHistoryControl(VisibilityController.CanUndo(), VisibilityController.CanRedo());
                    break;
                case TabMode.ObjectOverride:
                    screen.UpdateHistoryControl(ModelsController.CanUndo(), ModelsController.CanRedo());
                    break;
                case TabMode.Masking:
                    screen.UpdateHistoryControl(ModelsController.CanUndo(), ModelsController.CanRedo());
                    break;
                case TabMode.Animation:
                    screen.UpdateHistoryControl(AnimationController.CanUndo(), AnimationController.CanRedo());
                    break;
            }
        }

        /// <summary>
        /// The "mask object" tag splits scene models between the two lists. Both lists are sorted
        /// by Frame.
        /// </summary>
        public IEnumerable<ARModelEditor> GetModelsMask()
        {
            return SceneController.GetModels().Where(x => x.Tags.Contains("mask object")).OrderBy(x => x.Frame)
                ;
        }

        public IEnumerable<ARModelEditor> GetModelsRest()
        {
            return SceneController.GetModels().Where(x => !x.Tags.Contains("mask object")).OrderBy(x => x.Frame);
        }

        private ArManipulator currentManipulator;

        /// <summary>
        /// The previous manipulator is always detached before a new one is attached, so at most one
        /// is active. Visibility attaches VisibilityController and hides depth models. The other
        /// three tabs share ModelsController.ARInputHandler.
        /// </summary>
        private void UpdateTabMode()
        {
            screen.UpdateKeyframes();
            screen.UpdateModeClass();
            AnimationController.ClearSelection();
            if (currentManipulator != null)
            {
                screen.DetachARManipulator(currentManipulator);
                currentManipulator = null;
            }

            switch (Mode)
            {
                case TabMode.Visibility:
                    currentManipulator = screen.AttachARManipulator(VisibilityController);
                    ShowDepthModels = false;
                    break;
                case TabMode.ObjectOverride:
                case TabMode.Masking:
                case TabMode.Animation:
                    currentManipulator = screen.AttachARManipulator(ModelsController.ARInputHandler);
                    break;
            }
        }

        protected override Task LoadProjectExtras(CancellationToken ct)
        {
            return LoadAssets(ct);
        }

        /// <summary>
        /// A load failure is logged, not rethrown, so the project load goes on. If assets is still
        /// null it becomes an empty list, so the gallery code that reads it gets no assets instead
        /// of null.
        /// </summary>
        private async Task LoadAssets(CancellationToken ct)
        {
            try
            {
                assets = await assetsManager.LoadDataAndPathSync(ct);
            }
            catch (Exception e)
            {
                assets ??= new List<(ARAssetData asset, string file)>();
                ScreenController.Log.Error(e);
            }
        }

        /// <summary>
        /// Only assets tagged "mask object" are offered in the gallery.
        /// </summary>
        public void PopulateGallery()
        {
            var masks = assets.Where(x => x.asset.Tags.Contains("mask object")).Select(x => x.asset).ToList();
            screen.LoadGalleryModels(masks);
        }

        public override void UpdateDisplayOptions()
        {
            base.UpdateDisplayOptions();
            SceneController.SetLightHelpersActive(false);
            SceneController.SetLaneRidersHelperActive(true);
            SceneController.SetDistanceVisibilityHelperActive(true);
            SceneController.SetEditDistanceHelperActive(false);
            SceneController.SetWidthHelpersActive(false);
            // The flags and the 0.1 value are passed straight to the scene controller. Their
            // meaning is defined there.
            SceneController.SetTrajectoryVisualizationActive(false, false, true, true, 0.1f);
            SceneController.SetSoundsActive(false);
        }

        /// <summary>
        /// Selecting the same asset again clears it. Otherwise the file path is found by matching
        /// AssetUrl in the loaded assets. Passing null always clears the selection: if nothing is
        /// selected, null equals null; if something is selected, it differs from null.
        /// </summary>
        public void ToggleSelectedGalleryObject(ARAssetData obj, bool showModelsOverride = true)
        {
            SelectedGalleryModel = SelectedGalleryModel == obj ? null : obj;
            screen.UpdateGalleryModels();

            if (SelectedGalleryModel == null)
            {
                ModelsController.SetPlacementModel(null, null);
            }
            else
            {
                ModelsController.SetPlacementModel(SelectedGalleryModel,
                    assets.First(x => x.asset.AssetUrl == SelectedGalleryModel.AssetUrl).file);
            }

            // By default, picking or clearing a gallery model also shows depth models.
            if (showModelsOverride)
            {
                ShowDepthModels = true;
            }
        }

        /// <summary>
        /// The setter writes the scene flag and then reads it back for the toggle's checked state.
        /// It also updates whether the toggle is enabled.
        /// </summary>
        public bool ShowDepthModels
        {
            get => SceneController.ShowMaskModels;
            set
            {
                SceneController.ShowMaskModels = value;

                screen.SetShowMaskModelToggle(SceneController.ShowMaskModels);
                screen.EnableMaskModelToggle(!SceneController.Show3DWorld && !ModelsController.PlaceMode);
            }
        }

        /// <summary>
        /// Clears the gallery choice, shows depth models and closes the model selection.
        /// </summary>
        public void DeselectAllMasking()
        {
            ToggleSelectedGalleryObject(null, true);
            ModelsController.CloseSelection();
        }

        public void PasteFromClipboardMasking()
        {
            // Pastes 8 units past the current target distance.
            ModelsController.PasteFromClipboard(ScenePositionController.TargetDistance + 8);
        }

        /// <summary>
        /// Copying must come before removal, because removal empties the selection that the copy
        /// reads.
        /// </summary>
        public void CutToClipboardMasking()
        {
            ModelsController.CopySelectionToClipboard();
            ModelsController.RemoveSelectedModels();
        }
    }
}
