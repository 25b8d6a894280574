/*
 * An abstract Unity UI Toolkit screen for editing a route: it binds the video view, the distance
 * timeline, the playback footer and the visibility menu to an EditRouteScreenControllerBase.
 * LoadViews looks up each required element under root and wires clicks, slider changes and ruler
 * events to the controller and its ScenePositionController. The controller pushes state back
 * through the public methods, for example CurrentDistanceChanged, SetVideo, UpdateHistoryControl
 * and UpdatePlaybackSpeed. Subclasses supply CurrentStep, keyframe drawing, the toolbox and
 * keyframe navigation. The static lastNonAdminStep is shared by every instance and remembers where
 * to go back to while an admin step is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using SydenorLib.Maths;
using SydenorLib.Utils.Threading;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.FeatureFlags;
using Sydenor.UI.Analytics;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Elements.Dropdown;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common.AR;
using Sydenor.UI.Screens.Common.ContentMenu;
using Sydenor.UI.Screens.Common.InRideInstructions;
using Sydenor.UI.Screens.Common.Timeline;
using Sydenor.UI.Screens.Summary.Widgets;
using Sydenor.UI.Shortcuts;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Common
{
    public abstract class EditRouteScreenBase : UIScreen, IRemoteProjectScreen
    {
        /// <summary>
        /// JumpDistance1 is the large step for the outer JumpRW2 and JumpFF2 buttons, and
        /// JumpDistance2 is the small step for the inner JumpRW1 and JumpFF1 buttons. Rewind passes
        /// the negated value.
        /// </summary>
        protected const float JumpDistance1 = 10;
        protected const float JumpDistance2 = 1;
        private const string PlayIconPath = "Icons/video/icon-play";
        private const string StopIconPath = "Icons/video/icon-pause";
        /// <summary>
        /// Static, so it is shared across every screen built on this class and survives switching
        /// between them. It holds the step to return to while an admin step is open, and is null
        /// otherwise.
        /// </summary>
        private static ScreenStep? lastNonAdminStep;

        public abstract ScreenStep CurrentStep { get; }
        
        [SerializeField]
        protected VisualTreeAsset keyframeAsset;
        [SerializeField] 
        protected VisualTreeAsset splitKeyframeAsset;
        
        /// <summary>
        /// This class never assigns it. It must be set before LoadViews runs, because
        /// InitVisibilityMenu reads Analytics at once and the cursor wiring binds
        /// GetDistanceFromStart.
        /// </summary>
        protected EditRouteScreenControllerBase baseController;
        private ContentMenu.ContentMenu contentMenu;
        private Button continueButton;
        private AspectRatioBox videoAspectRatioBox;
        
        // virtual world and video
        protected VisualElement videoTexture;

        // sidebar
        private VisualElement visibilityMenu;
        
        // timeline
        protected VisualElement timelineView;
        private VisualElement videoSelection;
        protected TimelineDistanceRuler timelineRuler;
        protected TimelineDistanceCursor timelineCursor;
        protected TimelineDistanceCursor timelineGhostCursor;
        protected TimelineDistanceManipulator timelineManipulator;

        // timeline footer
        private Label currentDistanceLabel;
        private Button playButton;
        private Button jumpButtonFF1;
        private Button jumpButtonFF2;
        private Button jumpButtonRW1;
        private Button jumpButtonRW2;
        private Button undoButton;
        private Button redoButton;
        protected KeyframeControl globalKeyframeControl;
        private Label speedLabel;
        private Slider speedSlider;
        private ComboBox qualityDropdown;
        private Slider magnificationSlider;
        protected SegmentsTimelineWidget timelineSegments;
        /// <summary>
        /// Built once by InitVisibilityMenu. Each item reads and writes SceneController through
        /// lambdas, so the popup shows the live values each time it is rebuilt.
        /// </summary>
        private IReadOnlyList<VisibilityMenuItem> DisplayOptions { get; set; }
        private InRideInstructionWidget instructionWidget;

        public string CurrentProjectId => baseController.ProjectId;

        public virtual ArManipulator AttachARManipulator(IArControl control)
        {
            var manipulator = new ArManipulator(control);
            videoTexture.AddManipulator(manipulator);
            return manipulator;
        }

        public void DetachARManipulator(ArManipulator manipulator)
        {
            videoTexture.RemoveManipulator(manipulator);
        }

        /// <summary>
        /// The ruler first scrolls so the cursor stays in view, passing playMode along, and then
        /// the cursor moves. The ghost preview is hidden because the position has now settled.
        /// </summary>
        public virtual void CurrentDistanceChanged(float distance, bool playMode)
        {
            timelineRuler.EnsureVisible(baseController.GetTimelineCursorDistance(distance), playMode);
            timelineCursor.SetPosition(baseController.GetTimelineCursorDistance(distance));
            timelineGhostCursor.Hidden = true;
            UpdateCurrentDistanceLabel();
            UpdateToolbox();
        }

        public void UpdateCurrentDistanceLabel()
        {
            var dist = baseController.CursorDistanceFromStart;
            // The threshold tests the unrounded value. For example, 2500 shows "2.5 km", while
            // 1999.96 stays below 2000 and shows "2000 m" once the 0.# format rounds it.
            currentDistanceLabel.text = dist >= 2000 ? $"{dist/1000f:0.###} km" : $"{dist:0.#} m";
        }

        public void LoadProject(string projectId, bool forceReload)
        {
            // UpdateProgress is passed as the progress callback, so the loading overlay shows a
            // percentage while the project loads.
            ShowFullScreenLoading();
            baseController.LoadProject(projectId, forceReload, UpdateProgress, true);
        }

        public void PlayModeUpdate(bool on)
        {
            playButton.iconImage =
                Resources.Load<Texture2D>(on ? StopIconPath : PlayIconPath);
        }

        public void SetRouteDistance(float distance)
        {
            timelineRuler.SetDistance(distance);
        }

        /// <summary>
        /// The quality handler is detached while the options and the selection are refilled, so the
        /// refill cannot start a SwitchVideoQuality. It is attached again afterwards.
        /// </summary>
        public virtual void SetVideo(RenderTexture renderTexture)
        {
            videoTexture.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(renderTexture));
            // The aspect box takes the texture's pixel size, so a 1920×1080 render texture gives a
            // 16:9 frame.
            videoAspectRatioBox.Width = renderTexture.width;
            videoAspectRatioBox.Height = renderTexture.height;
            qualityDropdown.SelectedIndexChanged -= OnVideoQualityChange;
            qualityDropdown.Options = baseController.SceneController.VideoQualityNames.ToList();            
            qualityDropdown.SetSelectedIndexWithoutNotify(baseController.SceneController.CurrentVideoQualityIndex);
            qualityDropdown.SelectedIndexChanged += OnVideoQualityChange;
        }

        public void ShowErrorOpeningProjectDialog()
        {
            HideFullScreenLoading();
            
            // The dialog has a title, no body and one button, which leads back to the projects
            // screen.
            var dialog = SimpleDialog.Create(I18n.Ugc.Get("importDialogProjectErrorTitle"), null,
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral,
                    I18n.Ugc.Get("importDialogProjectErrorButton"),
                    UIController.Instance.ShowProjectsScreen));
    
            ShowDialog(dialog);
        }

        public void UpdateHistoryControl(bool canUndo, bool canRedo)
        {
            undoButton.SetEnabled(canUndo);
            redoButton.SetEnabled(canRedo);
        }

        /// <summary>
        /// The label always updates. The slider moves only when a relative value is given, and it
        /// moves without notify, so SetRelativePlaybackSpeed is not triggered again.
        /// </summary>
        public void UpdatePlaybackSpeed(float kmh, float? relative = null)
        {
            speedLabel.text = $"{kmh:0.#} km/h";
            if (relative.HasValue)
                speedSlider.SetValueWithoutNotify(relative.Value);
        }

        public abstract void UpdateKeyframes();
        protected abstract void UpdateToolbox();
        protected abstract void JumpToPreviousKeyframe();
        protected abstract void JumpToNextKeyframe();
        protected abstract void ToggleKeyframe();

        /// <summary>
        /// Redraws everything on the timeline that is placed by distance. The guard returns early
        /// while the controller or scene is not ready yet, since ruler events can fire before then.
        /// </summary>
        public void UpdateTimelinePoints()
        {
            if (baseController == null || baseController.SceneController == null) return;

            // update "markers"
            timelineRuler.SetStartOffset(baseController.StartDistance);

            var startDist = baseController.SceneController.StartDistance;
            var finishDist = baseController.SceneController.FinishDistance;
            var startVisible = timelineRuler.IsDistanceVisible(startDist);
            var finishVisible = timelineRuler.IsDistanceVisible(finishDist);
            var startL = timelineRuler.LocalPositionFromDistance(startDist, true);
            var finishL = timelineRuler.LocalPositionFromDistance(finishDist, true);

            // update timeline video indicators
            if (!startVisible && startL > timelineRuler.resolvedStyle.width / 2f ||
                !finishVisible && finishL < timelineRuler.resolvedStyle.width / 2f)
            {
                videoSelection.style.visibility = UnityEngine.UIElements.Visibility.Hidden;
            }
            else
            {
                videoSelection.style.visibility = UnityEngine.UIElements.Visibility.Visible;
                if (startVisible)
                {
                    videoSelection.style.left = startL;
                }
                else
                {
                    // An edge that is off-screen gets a fixed 35 px inset. The side classes then
                    // tell the stylesheet which ends are really visible.
                    videoSelection.style.left = 35;
                }

                if (finishVisible)
                {
                    // The right style is measured from the ruler's right edge. With width 800 and
                    // finishL 650, right is 150.
                    videoSelection.style.right = timelineRuler.resolvedStyle.width - finishL;
                }
                else
                {
                    videoSelection.style.right = 35;
                }

                videoSelection.SetClass("left-side-visible", startVisible);
                videoSelection.SetClass("right-side-visible", finishVisible);
            }
            
            UpdateTimelineAreas();
            timelineSegments?.UpdateDrawing();
            UpdateKeyframes();
        }

        public void DisableStartFinishStep()
        {
            var tooltip = I18n.Ugc.Get("contentMenuDisabledStartFinishStepTooltip");
            contentMenu.DisableStartFinishStep(tooltip);
        }

        /// <summary>
        /// The fraction is clamped to 0–1 and then scaled. For example, 0.456 shows "46 %" and 1.3
        /// shows "100 %".
        /// </summary>
        protected void UpdateProgress(float percent)
        {
            var value = VTMath.RoundToInt(100f * Mathf.Clamp01(percent));
            ShowFullScreenLoadingProgress($"{value} %");
        }

        /// <summary>
        /// base.LoadViews must run first so that root is populated. Each required element throws
        /// when it is missing, so a broken layout fails here and not later in a handler.
        /// </summary>
        protected override void LoadViews()
        {
            base.LoadViews();
            InitVisibilityMenu();
            contentMenu = new ContentMenu.ContentMenu(root.Q("ContentMenu"), CurrentStep);
            
            var playbackBox = root.Q("PlaybackBox") ?? throw new Exception();
            videoAspectRatioBox = playbackBox.Q<AspectRatioBox>() ?? throw new Exception();
            videoTexture = playbackBox.Q("Texture") ?? throw new Exception();
            
            visibilityMenu = root.Q("VisibilityMenu");

            // timeline
            timelineRuler = root.Q<TimelineDistanceRuler>() ?? throw new Exception();
            timelineView = root.Q("TimelineView") ?? throw new Exception();
            
            timelineCursor =
                new TimelineDistanceCursor(root.Q("Cursor"), timelineRuler) ?? throw new Exception();
            timelineGhostCursor =
                new TimelineDistanceCursor(root.Q("GhostCursor"), timelineRuler, true) ?? throw new Exception();
            videoSelection = root.Q("VideoSelection") ?? throw new Exception();

            continueButton = root.Q<Button>("ContinueButton") ?? throw new Exception();
            globalKeyframeControl = new KeyframeControl(root.Q("GlobalKeyframeControl")) ?? throw new Exception();
            
            var timelineHover =  root.Q("TimelinePreview") ?? throw new Exception();

            var timelineControls = root.Q("TimelineControls") ?? throw new Exception();
            currentDistanceLabel = timelineControls.Q<Label>("CurrentDistanceLabel") ?? throw new Exception();
            playButton = timelineControls.Q<Button>("Play") ?? throw new Exception();
            jumpButtonRW1 = timelineControls.Q<Button>("JumpRW1") ?? throw new Exception();
            jumpButtonRW2 = timelineControls.Q<Button>("JumpRW2") ?? throw new Exception();
            jumpButtonFF1 = timelineControls.Q<Button>("JumpFF1") ?? throw new Exception();
            jumpButtonFF2 = timelineControls.Q<Button>("JumpFF2") ?? throw new Exception();
            speedSlider = timelineControls.Q<Slider>("SpeedSlider") ?? throw new Exception();
            speedLabel = timelineControls.Q<Label>("SpeedLabel") ?? throw new Exception();
            magnificationSlider = timelineControls.Q<Slider>("MagnificationSlider") ?? throw new Exception();
            undoButton = timelineControls.Q<Button>("Undo") ?? throw new Exception();
            redoButton = timelineControls.Q<Button>("Redo") ?? throw new Exception();
            qualityDropdown = timelineControls.Q<ComboBox>("QualityDropdown") ?? throw new Exception();
            
            continueButton.clicked += () => baseController.ContinueToNextScreen();
            globalKeyframeControl.ToggleCurrent += ToggleKeyframe;
            globalKeyframeControl.GoToPrevious += JumpToPreviousKeyframe;
            globalKeyframeControl.GoToNext += JumpToNextKeyframe;

            playButton.clicked += () => baseController.ScenePositionController?.TogglePlay();
            // The RW buttons pass negated steps. Number 1 is the small step and number 2 is the
            // large one.
            jumpButtonRW1.clicked += () => baseController.ScenePositionController.JumpDistance(-JumpDistance2);
            jumpButtonRW2.clicked += () => baseController.ScenePositionController.JumpDistance(-JumpDistance1);
            jumpButtonFF1.clicked += () => baseController.ScenePositionController.JumpDistance(JumpDistance2);
            jumpButtonFF2.clicked += () => baseController.ScenePositionController.JumpDistance(JumpDistance1);
            // Any keyframe elements already in the layout are removed, so only the ones the
            // subclass builds later appear.
            var existingKeyframes = timelineView.Query(className:"keyframe");
            existingKeyframes.ForEach(x => x.RemoveFromHierarchy());

            // Both scroll/zoom changes and ruler resizes go through OnTimelineChanged, so the
            // markers are redrawn in either case.
            timelineRuler.NavigateToDistance += OnTimelineCursorMove;
            timelineRuler.TimelineChanged += OnTimelineChanged;
            timelineRuler.RulerGeometryChanged += OnTimelineChanged;
            timelineCursor.DistanceFromStart = baseController.GetDistanceFromStart;
            timelineGhostCursor.DistanceFromStart = baseController.GetDistanceFromStart;
            visibilityMenu.AddManipulator(new BaseCapturingPointerManipulator {OnClick = _ => OnVisibilityMenuClicked()});
            
            // The slider is set without notify, so loading does not call SetMagnification.
            magnificationSlider.SetValueWithoutNotify(timelineRuler.Magnification);
            magnificationSlider.RegisterValueChangedCallback(OnMagnificationSliderValueChanged);
            
            undoButton.clicked += baseController.Undo;
            redoButton.clicked += baseController.Redo;
            qualityDropdown.SelectedIndexChanged += OnVideoQualityChange;
            
            timelineManipulator = new TimelineDistanceManipulator(timelineRuler);
            timelineHover.AddManipulator(timelineManipulator);
            
            // The slider value is passed as the relative speed. UpdatePlaybackSpeed writes it back
            // without notify, which avoids a feedback loop.
            speedSlider.RegisterValueChangedCallback(e => baseController.ScenePositionController.SetRelativePlaybackSpeed(e.newValue));
            
            // The instruction widget draws over the video texture and is ticked from Update.
            instructionWidget = new InRideInstructionWidget(videoTexture, baseController.ProjectController);
            timelineSegments = new SegmentsTimelineWidget(timelineView, timelineRuler);
        }

        protected override void InitAdminView()
        {
            base.InitAdminView();
            AdminView.OpenScreen = ToggleAdminScreen;
        }

        /// <summary>
        /// The first call remembers the current step and opens the requested admin step. The next
        /// call, whatever step it passes, goes back to the remembered step.
        /// </summary>
        private void ToggleAdminScreen(ScreenStep step)
        {
            if (lastNonAdminStep == null)
            {
                lastNonAdminStep = contentMenu.CurrentStep;
                contentMenu.NavigateToStep(step);
            }
            else
            {
                ReturnFromAdminView();
            }
        }

        protected void ReturnFromAdminView()
        {
            // This is a no-op when no admin step is open. Clearing the field afterwards lets the
            // next toggle open an admin step again.
            if (!lastNonAdminStep.HasValue) return;
            contentMenu.NavigateToStep(lastNonAdminStep.Value);
            lastNonAdminStep = null;
        }

        protected override void Update()
        {
            base.Update();
            if (instructionWidget != null)
                instructionWidget.OnUpdate();
        }

        private void OnMagnificationSliderValueChanged(ChangeEvent<float> e)
        {
            // Zoom changes are ignored until a ScenePositionController exists. The current target
            // distance is passed along with the new magnification.
            if (baseController.ScenePositionController != null)
            {
                timelineRuler.SetMagnification(e.newValue, baseController.ScenePositionController.TargetDistance);
            }
        }

        /// <summary>
        /// Runs after a scroll, zoom or resize. The slider is re-synced without notify because the
        /// zoom may have come from the ruler itself, and the cursor is placed again after the
        /// markers are redrawn.
        /// </summary>
        protected void OnTimelineChanged()
        {
            if (baseController == null || baseController.ScenePositionController == null) return;
            timelineGhostCursor.Hidden = true;
            magnificationSlider.SetValueWithoutNotify(timelineRuler.Magnification);
            UpdateTimelinePoints();
            timelineCursor.SetPosition(baseController.TimelineCursorDistance);
        }
        
        /// <summary>
        /// A preview (hover) shows the ghost cursor unless the distance is negative or equals the
        /// current target. A non-preview commits a seek, subtracting TimelineCursorOffset to turn
        /// the timeline distance back into a scene distance. For example, offset 50 and a click at
        /// 300 seek to 250.
        /// </summary>
        protected virtual void OnTimelineCursorMove(float distance, bool preview)
        {
            if (preview && distance >= 0 && distance != baseController.ScenePositionController.TargetDistance)
            {
                timelineGhostCursor.Hidden = false;
                timelineGhostCursor.SetPosition(distance);
            }
            else
            {
                timelineGhostCursor.Hidden = true;
                if (!preview)
                {
                    baseController.ScenePositionController.SeekDistance(distance - baseController.TimelineCursorOffset);
                }
            }
        }

        /// <summary>
        /// Hook for subclasses, empty here. UpdateTimelinePoints calls it before the segments and
        /// keyframes are redrawn.
        /// </summary>
        protected virtual void UpdateTimelineAreas()
        {
            
        }

        /// <summary>
        /// The dropdown event is synchronous, so the async switch is started through AsyncCall
        /// rather than awaited.
        /// </summary>
        private void OnVideoQualityChange(int index)
        {
            OnVideoQualityChangeAsync(index).AsyncCall();
        }

        private async Task OnVideoQualityChangeAsync(int index)
        {
            try
            {
                // The dropdown is disabled so a second switch cannot start mid-switch. The finally
                // block re-enables it even when the switch throws.
                qualityDropdown.SetEnabled(false);
                await baseController.SceneController.SwitchVideoQuality(index);
            }
            finally
            {
                qualityDropdown?.SetEnabled(true);
            }
        }

        private void OnVisibilityMenuClicked()
        {
            visibilityMenu.AddToClassList("opened");
            // The popup is 200 wide and centred under the menu button. The x offset is -(200 −
            // width)/2, so a 40 px button gives −80. HideOnSelect false keeps it open while boxes
            // are toggled.
            var popup = new ComboBoxList(200)
            {
                PlacementOffset = new Vector2(-(200-visibilityMenu.resolvedStyle.width)/2, 4),
                HideOnSelect = false
            };
            // The opened class keeps the menu button highlighted only while the popup is shown.
            popup.OnHide += () => visibilityMenu.RemoveFromClassList("opened");
            popup.SetCheckableOptions(DisplayOptions.Select(x => x.Name).ToArray(), DisplayOptions.Select(x => x.Getter()).ToArray());
            popup.AddLabelOption("Reset", false);
            // The toggle index maps straight onto DisplayOptions because the checkable list is
            // built from that same list in the same order.
            popup.OnCheckableToggle += (index, value) => DisplayOptions[index].Setter(value);
            // After each toggle the list is rebuilt from the getters, so the checks show what
            // SceneController now reports. Reset is appended again each time.
            popup.OnCheckableToggle += (_, _) =>
            {
                popup.SetCheckableOptions(DisplayOptions.Select(x => x.Name).ToArray(), DisplayOptions.Select(x => x.Getter()).ToArray());
                popup.AddLabelOption("Reset", false);
            };
            // Reset is the only non-checkable option, so every select is treated as Reset. The
            // list is then re-read after UpdateDisplayOptions.
            popup.OnSelect += _ =>
            {
                // on "Reset" clicked
                baseController.UpdateDisplayOptions();
                popup.SetCheckableOptions(DisplayOptions.Select(x => x.Name).ToArray(), DisplayOptions.Select(x => x.Getter()).ToArray());
                popup.AddLabelOption("Reset", false);
            };
            popup.Open(visibilityMenu);
        }

        private void InitVisibilityMenu()
        {
            // The analytics instance is read once and shared by every item.
            IUiAnalyticsManager analytics = baseController.Analytics;
            DisplayOptions =  new List<VisibilityMenuItem>
            {
                new (VisibilityMenuItem.ItemType.Video, () => baseController.SceneController.ShowVideo, val => baseController.SceneController.ShowVideo = val, analytics),
                new (VisibilityMenuItem.ItemType.Mesh, () => baseController.SceneController.Show3DWorld, val => baseController.SceneController.Show3DWorld = val, analytics),
                new (VisibilityMenuItem.ItemType.Models, () => baseController.SceneController.ShowModels, val => baseController.SceneController.ShowModels = val, analytics),
                new (VisibilityMenuItem.ItemType.Sounds, () => baseController.SceneController.ShowSounds, val => baseController.SceneController.ShowSounds = val, analytics),
                new (VisibilityMenuItem.ItemType.StartAndSplitMarkers, () => baseController.SceneController.ShowHStartSplitMarkers, val => baseController.SceneController.ShowHStartSplitMarkers = val, analytics),
                new (VisibilityMenuItem.ItemType.LaneWidthMarkers, () => baseController.SceneController.ShowLaneWidthMarkers, val => baseController.SceneController.ShowLaneWidthMarkers = val, analytics),
                new (VisibilityMenuItem.ItemType.LightMarkers, () => baseController.SceneController.ShowLightMarkers, val => baseController.SceneController.ShowLightMarkers = val, analytics),
                new (VisibilityMenuItem.ItemType.VisibilityMarkers, () => baseController.SceneController.ShowVisibilityMarkers, val => baseController.SceneController.ShowVisibilityMarkers = val, analytics),
                new (VisibilityMenuItem.ItemType.Trajectory, () => baseController.SceneController.ShowTrajectory, ShowTrajectory, analytics),
                new (VisibilityMenuItem.ItemType.VirtualRider, () => baseController.SceneController.ShowVirtualRider, val => baseController.SceneController.ShowVirtualRider = val, analytics),
                new (VisibilityMenuItem.ItemType.VisibilityRiders, () => baseController.SceneController.ShowVisibilityRiders, val => baseController.SceneController.ShowVisibilityRiders = val, analytics),
                new (VisibilityMenuItem.ItemType.MaskModels, () => baseController.SceneController.ShowMaskModels, val => baseController.SceneController.ShowMaskModels = val, analytics),
            };
        }

        /// <summary>
        /// Setter for the Trajectory menu item. It is virtual so subclasses can change how the
        /// trajectory is shown, and the fixed arguments are passed on unchanged.
        /// </summary>
        protected virtual void ShowTrajectory(bool enable)
        {
            baseController.SceneController.SetTrajectoryVisualizationActive(enable, false, true, true, 0.1f);
        }

        // The keyframe element a timeline drag started on: the temporary keyframe (a preview copy with the same id) when it holds the manipulator's target.
        protected static VisualElement DraggedKeyframe(Dictionary<Guid, VisualElement> keyframes, Dictionary<Guid, VisualElement> tempKeyframes, Guid id, BaseCapturingPointerManipulator manipulator)
        {
            // A null temporary entry falls back to the regular keyframe. If the id is in neither
            // dictionary, the indexer throws KeyNotFoundException.
            return tempKeyframes.TryGetValue(id, out var tempKeyframe) && tempKeyframe != null && tempKeyframe.Contains(manipulator.target) ? tempKeyframe : keyframes[id];
        }

        protected TemplateContainer CreateSplitKeyframe(ARSplitModel keyPoint, bool active = false)
        {
            // Built from splitKeyframeAsset and positioned absolutely at full height, so it spans
            // the timeline. Its left position comes from UpdateSplitKeyframe.
            var keyframe = splitKeyframeAsset.Instantiate();
            keyframe.AddToClassList("split-keyframe");
            keyframe.style.position = Position.Absolute;
            keyframe.style.top = StyleKeyword.Auto;
            keyframe.style.height = new Length(100, LengthUnit.Percent);
            UpdateSplitKeyframe(keyframe, keyPoint, active);
            return keyframe;
        }
        
        protected void UpdateSplitKeyframe(VisualElement keyframe, ARSplitModel split, bool active = false)
        {
            // This returns early when either argument is null. The left position maps the split's
            // route distance onto the ruler.
            if (keyframe == null || split == null)
                return;
            keyframe.style.left = timelineRuler.LocalPositionFromDistance(split.DistanceOnRoute, true);
            // An inactive split is dimmed with the subtle class, and its point ignores the
            // pointer, so it cannot be picked.
            if (!active)
            {
                var point = keyframe.Q(className:"keyframe__point");
                point.pickingMode = PickingMode.Ignore;
                point.AddToClassList("subtle");
                point.parent.AddToClassList("subtle");
            }
        }

        private void OnDestroy()
        {
            // Unity calls this when the component is destroyed. The controller is told so it can
            // react to the screen going away.
            baseController.OnScreenDestroyed();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Playback is stopped each time the screen is enabled. Each link is checked because
            // enabling can happen before the controller is set up.
            if (baseController != null && baseController.ProjectController != null && baseController.ProjectController.ScenePositionController != null)
            {
                baseController.ProjectController.ScenePositionController.Stop();
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // The controller is told about the disable only once a scene controller exists.
            if (baseController.SceneController == null)
            {
                return;
            }
            baseController.OnScreenDisabled();
        }

        public override void OnLoadingFinished()
        {
            base.OnLoadingFinished();
            // The timeline segments are initialised only after loading finishes, when route data
            // is available.
            timelineSegments?.Init();
        }

        public void UpdateCursor(CursorStyle style)
        {
            // At most one cursor class is on at a time. Any other style clears all three classes.
            videoTexture.SetClass("custom-cursor--link", style == CursorStyle.Link);
            videoTexture.SetClass("custom-cursor--add", style == CursorStyle.Add);
            videoTexture.SetClass("custom-cursor--notAllowed", style == CursorStyle.NotAllowed);
        }

        protected override void GlobalKeyHandling()
        {
            base.GlobalKeyHandling();
            var shortcutController = ShortcutController.Instance;
            
            // The asset-editor shortcut is active only when the admin feature flag is on. It uses
            // the same toggle as the admin view.
            if (IoC.Get<IFeatureFlagManager>().GetBool(FeatureFlag.SydenorUgcAdmin))
                shortcutController.CheckInput(ShortcutActionType.ToggleAssetEditor, () => ToggleAdminScreen(ScreenStep.ModelEditor));

            // This flips the same ShowMaskModels flag as the visibility menu's MaskModels item, so
            // the popup reflects it when it is next rebuilt.
            shortcutController.CheckInput(ShortcutActionType.ToggleDepthMaskVisibility,
                () => baseController.SceneController.ShowMaskModels = !baseController.SceneController.ShowMaskModels);
        }
    }
}
