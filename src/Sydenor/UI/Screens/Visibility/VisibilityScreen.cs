/*
 * Drives a timeline-and-toolbox editing screen for four kinds of data: per-distance visibility
 * points, masking models, per-object visibility overrides and model animation keys, chosen by the
 * controller's TabMode. LoadViews wires UI Toolkit controls and a TimelineViewManipulator to the
 * VisibilityScreenController. UpdateKeyframes then rebuilds keyframe elements into six Guid-keyed
 * dictionaries, whose content depends on the mode. Clicks, rectangle drags and drags handed over
 * from keyframes are routed to the VisibilityController, ModelsController or AnimationController
 * for the active mode. Selection styling is reapplied on the next Update through a flag. The
 * override fields convert between route distances and frame counts with
 * SceneController.GetDistance and GetFrame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NodaTime;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.UI.Elements;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Screens.Common.AR;
using Sydenor.UI.Screens.Common.ContentMenu;
using Sydenor.UI.Screens.Models.Widgets;
using Sydenor.UI.Shortcuts;
using SydenorLib.Utils;
using UnityEngine;
using UnityEngine.UIElements;
using Slider = UnityEngine.UIElements.Slider;

namespace Sydenor.UI.Screens.Visibility
{
    /// <summary>
    /// Almost every handler below switches on controller.Mode, so a new TabMode value needs an arm
    /// in each switch. UpdateToolbox, the two jump methods, ToggleKeyframe and the rectangle
    /// selection throw ArgumentOutOfRangeException for a value they do not list.
    /// </summary>
    public class VisibilityScreen : EditRouteScreenBase
    {
        /// <summary>
        /// Tolerance, in the units GetDistance returns, under which two selected models count as
        /// having the same override distance in UpdateOverrideVisibilityValue. For example 20.004
        /// and 20.0 match and show one value, while 20.02 and 20.0 show the mixed placeholder.
        /// </summary>
        private const float SameDistanceEpsilon = 0.01f;

        [SerializeField] private VisualTreeAsset galleryObjectAsset;
        [SerializeField] protected VisualTreeAsset KeyAreaAsset;
        private VisibilityScreenController controller;

        /// <summary>
        /// In Visibility and ObjectOverride modes this holds visibility-point elements keyed by
        /// point id, with null values for points outside the visible ruler range. In Masking mode
        /// it holds masking-model elements keyed by model id. It is not readonly because
        /// RemoveUnusedKeyframes replaces it with a null-free copy.
        /// </summary>
        private Dictionary<Guid, VisualElement> keyframes = new Dictionary<Guid, VisualElement>();
        /// <summary>
        /// Elements for the models returned by GetModelsRest, used in Visibility and ObjectOverride
        /// modes and keyed by model id. It is reassigned by RemoveUnusedKeyframesModels for the
        /// same reason as keyframes.
        /// </summary>
        private Dictionary<Guid, VisualElement> keyframesModels = new Dictionary<Guid, VisualElement>();
        /// <summary>
        /// Elements for the VisibilityController's temporary points, created with the selected
        /// class. Entries are null for points outside the visible range.
        /// </summary>
        private readonly Dictionary<Guid, VisualElement> tempKeyframes = new Dictionary<Guid, VisualElement>();
        /// <summary>
        /// Split-point markers keyed by split id; only split points inside the visible ruler range
        /// get an entry.
        /// </summary>
        private readonly Dictionary<Guid, VisualElement> splitKeyframes = new Dictionary<Guid, VisualElement>();
        /// <summary>
        /// Keys of the active animated model, keyed by the key's Guid.
        /// </summary>
        private readonly Dictionary<Guid, VisualElement> keyframesAnimation = new Dictionary<Guid, VisualElement>();
        /// <summary>
        /// Shaded spans between consecutive animation keys, keyed by the Guid of the key that
        /// starts each span.
        /// </summary>
        private readonly Dictionary<Guid, VisualElement> keyframeAreas = new Dictionary<Guid, VisualElement>();

        [SerializeField] private VisualTreeAsset timelineCutAsset;

        private KeyframeControl visibilityKeyframeControl;
        private FloatField visibilityField;
        private Slider visibilitySlider;

        private VisualElement timelineSelectionRect;
        private FloatField visibilityOverrideField;
        private VisualElement objectVisibilityParent;
        private VisualElement objectVisibilityTimelineLabel;
        private VisualElement timelinePreviewBorder;
        private VisualElement visibilityHeader;
        private Toggle overrideObjectsToggle;
        private Toggle showObjectsToggle;
        private FloatField avatarDistanceField;
        private Button removeOverrideButton;
        private Button applyDistanceButton;
        private TimelineViewManipulator timelineViewManipulator;

        private Button tabButtonVisibility;
        private Button tabButtonMasking;

        private VisualElement tabVisibility;
        private VisualElement tabMasking;

        private VisualElement makingGalleryList;
        /// <summary>
        /// Gallery entries in the order of the last LoadGalleryModels call; each call rebuilds the
        /// list from scratch.
        /// </summary>
        private readonly List<GalleryItem> galleryModels = new List<GalleryItem>();

        /// <summary>
        /// Last value passed to ShowReplaceGalleryModels, reapplied when LoadGalleryModels creates
        /// new items.
        /// </summary>
        private bool replacementActive;
        /// <summary>
        /// Set by UpdateKeyframes and consumed once in Update, so several rebuilds within one frame
        /// lead to a single selection-styling pass.
        /// </summary>
        private bool needsUpdateKeyframesSelection;

        private FloatingModelControl floatControl;

        private Toggle depthMaskToggle;
        /// <summary>
        /// CurrentFrame at the last UpdateOverrideVisibilityValue call; Update compares against it
        /// so the avatar distance is refreshed only after the frame has moved.
        /// </summary>
        private float lastUpdatedFrame;
        private VisualElement timeBox;

        /// <summary>
        /// Set by CurrentDistanceChanged in Masking mode and cleared by LateUpdate, which then
        /// repositions only the animated masking keyframes.
        /// </summary>
        public bool NeedUpdateAnimatedKeyframes { get; set; }

        public override ScreenStep CurrentStep => ScreenStep.Visibility;

        protected override void Initialize()
        {
            base.Initialize();
            // The same instance goes into the base class's baseController and into the typed field
            // used throughout this screen.
            baseController = controller = new VisibilityScreenController(this);
        }
        
        protected override void LoadViews()
        {
            // Base loading runs first; every query below starts from root.
            base.LoadViews();

            // Toolbox controls are searched under ToolBox, while the selection rectangle and
            // timeline pieces are queried from root.
            var toolBox = root.Q("ToolBox");
            
            visibilityField = toolBox.Q<FloatField>("VisibilityField");
            visibilitySlider = toolBox.Q<Slider>("VisibilitySlider");
            visibilityKeyframeControl = new KeyframeControl(toolBox.Q("VisibilityKeyframeControl"));

            timelineSelectionRect = root.Q(className: "selection-rect");
            visibilityOverrideField = toolBox.Q<FloatField>("ObjectVisibilityField");
            showObjectsToggle = toolBox.Q<Toggle>("ShowObjectsToggle");
            avatarDistanceField = toolBox.Q<FloatField>("AvatarDistanceField");
            applyDistanceButton = toolBox.Q<Button>("ApplyDistanceButton");
            removeOverrideButton = toolBox.Q<Button>("RemoveOverrideButton");
            overrideObjectsToggle = toolBox.Q<Toggle>("ObjectsVisibilityToggle");
            objectVisibilityParent = toolBox.Q<VisualElement>("ObjectsVisibilityParent");
            visibilityHeader = toolBox.Q<VisualElement>("VisibilityHeader");
            timeBox = root.Q("TimelineBox");
            timelinePreviewBorder = root.Q("TimelinePreview").Q("Border");
            objectVisibilityTimelineLabel = timeBox.Q<VisualElement>("ObjectsOverrideMode");

            // Visibility slider

            visibilitySlider.lowValue = ARVisibilityController.VisibilityMinValue;
            // The slider range comes from ARVisibilityController, so slider values stay inside the
            // bounds that controller defines.
            visibilitySlider.highValue = ARVisibilityController.VisibilityMaxValue;
            // The slider and the field share OnVisibilityValueChanged. UpdateToolbox sets both
            // with SetValueWithoutNotify, so refreshing them from the model does not add or change
            // points.
            visibilitySlider.RegisterValueChangedCallback(OnVisibilityValueChanged);

            // The keyframe control toggles a point at the timeline cursor distance and steps only
            // between visibility points. JumpToPoint receives whatever GetPreviousPoint or
            // GetNextPoint returns.
            visibilityKeyframeControl.ToggleCurrent += () => ToggleVisibilityKeyFrame(controller.TimelineCursorDistance);
            visibilityKeyframeControl.GoToPrevious += () => controller.VisibilityController.AllPoints.JumpToPoint(controller.VisibilityController.VisibilityPoints.GetPreviousPoint());
            visibilityKeyframeControl.GoToNext += () => controller.VisibilityController.AllPoints.JumpToPoint(controller.VisibilityController.VisibilityPoints.GetNextPoint());

            // Visibility field

            visibilityField.RegisterValueChangedCallback(OnVisibilityValueChanged);

            // Toggles

            showObjectsToggle.RegisterValueChangedCallback(evt => { OnShowObjectsClick(evt.newValue); });
            // Checking the toggle switches to ObjectOverride and unchecking returns to Visibility.
            // ChangeObjectsOverride writes the toggle back with SetValueWithoutNotify, so this
            // callback does not run again.
            overrideObjectsToggle.RegisterValueChangedCallback(evt => ChangeObjectsOverride(evt.newValue ? VisibilityScreenController.TabMode.ObjectOverride : VisibilityScreenController.TabMode.Visibility));

            visibilityOverrideField.RegisterValueChangedCallback(OnOverrideVisibilityValueChanged);
            // Editing the avatar distance moves the cursor relative to the first selected model;
            // it does not change any model (see ChangeCameraDistance).
            avatarDistanceField.RegisterValueChangedCallback(ChangeCameraDistance);

            removeOverrideButton.clicked += RemoveVisibilityOverride;
            applyDistanceButton.clicked += ApplyCameraDistanceToObjects;

            // Position picking lets the timeline background itself receive pointer events, so the
            // manipulator sees clicks and rectangle drags on empty space.
            timelineView.pickingMode = PickingMode.Position;
            // Keyframe elements pass their drags to this manipulator through StealDragTracking.
            // OnStolenDrag and OnStolenDragEnd then receive timeline-local positions. These are
            // turned into route distances with DistanceFromLocalPosition and sent to the
            // controller that owns the current mode.
            timelineViewManipulator = new TimelineViewManipulator
            {
                OnClick = _ => OnTimelineClick(),
                OnRectSelection = (start, end, _) => OnRectSelectionDrag(start, end),
                OnRectSelectionEnd = OnRectSelectionEnd,
                OnStolenDrag = pos =>
                {
                    switch (this.controller.Mode)
                    {
                        case VisibilityScreenController.TabMode.Visibility:
                            this.controller.VisibilityController.AllPoints.OnPointDrag(this.timelineRuler.DistanceFromLocalPosition(pos.x, true));
                            break;
                        case VisibilityScreenController.TabMode.Masking:
                            this.controller.ModelsController.OnPointDrag(this.timelineRuler.DistanceFromLocalPosition(pos.x, true));
                            break;
                        case VisibilityScreenController.TabMode.Animation:
                            // The animation controller is driven in frames, so the distance under
                            // the pointer is converted with GetFrame first.
                            this.controller.AnimationController.OnKeyframesTimelineDrag(this.controller.SceneController.GetFrame(this.timelineRuler.DistanceFromLocalPosition(pos.x, true)));
                            break;
                        // ObjectOverride mode does nothing with the drag, so override models are
                        // not moved along the timeline from here.
                        case VisibilityScreenController.TabMode.ObjectOverride:
                            break;
                        default:
                            break;
                    }
                },
                OnStolenDragEnd = () =>
                {
                    switch (this.controller.Mode)
                    {
                        case VisibilityScreenController.TabMode.Visibility:
                            this.controller.VisibilityController.AllPoints.OnPointDragEnd();
                            break;
                        case VisibilityScreenController.TabMode.Masking:
                            this.controller.ModelsController.OnPointDragEnd();
                            break;
                        case VisibilityScreenController.TabMode.Animation:
                            this.controller.AnimationController.OnKeyframesTimelineDragEnd();
                            // JumpToSelected runs after OnKeyframesTimelineDragEnd, so it sees the
                            // keys where the drag left them.
                            this.controller.AnimationController.JumpToSelected();
                            break;
                        case VisibilityScreenController.TabMode.ObjectOverride:
                            break;
                        default:
                            break;
                    }
                }
            };
            // A drag that ends without being handed over also hides the selection rectangle; the
            // call below hides it at start-up.
            timelineViewManipulator.OnDragEnd += _ => OnRectSelectionEnd();
            timelineView.AddManipulator(timelineViewManipulator);
            OnRectSelectionEnd();

            ShowFullScreenLoading();
            // InitTabs must come before InitGallery, which queries tabMasking, a field that
            // InitTabs sets.
            InitTabs();
            InitGallery();
            
            // Starts in Visibility mode. This also hides the object-override panel and disables
            // model keyframes.
            ChangeObjectsOverride(VisibilityScreenController.TabMode.Visibility);
            floatControl = new FloatingModelControl(root.Q("FloatControl"), controller.ModelsController, controller.Analytics);
            controller.OnScreenReloaded(UpdateProgress);
            
            // No reference to the AnimationPanel is kept here; it is constructed with root and the
            // animation controller.
            _ = new AnimationPanel(root, controller.AnimationController);
            // Any keyframe change from the animation controller rebuilds every keyframe element
            // and refreshes the toolbox.
            controller.AnimationController.KeyframesChanged += OnAnimationKeyframesChanged;
        }

        private void OnAnimationKeyframesChanged()
        {
            UpdateKeyframes();
            UpdateToolbox();
        }

        public override void CurrentDistanceChanged(float distance, bool playMode)
        {
            base.CurrentDistanceChanged(distance, playMode);
            // Only Masking mode needs a follow-up. The placement of animated masking keyframes
            // depends on the target frame (see UpdateKeyframesMasking), so they are repositioned
            // in the next LateUpdate.
            if (controller.Mode == VisibilityScreenController.TabMode.Masking)
                NeedUpdateAnimatedKeyframes = true;
        }

        public void UpdateModeClass()
        {
            Dictionary<VisibilityScreenController.TabMode, string> modes = new Dictionary<VisibilityScreenController.TabMode, string>()
            {
                { VisibilityScreenController.TabMode.Visibility, "visibility" },
                { VisibilityScreenController.TabMode.Masking, "masking" },
                { VisibilityScreenController.TabMode.ObjectOverride, "override" },
                { VisibilityScreenController.TabMode.Animation, "animation" }
            };

            // Adds the class of the current mode to root and removes the other three, so
            // stylesheets can depend on the mode. If Mode is none of the four keys, all four
            // classes are removed.
            modes.ForEach(kv => { root.EnableInClassList(kv.Value, kv.Key == controller.Mode); });
        }

        /// <summary>
        /// Only two tab buttons exist. ObjectOverride is reached through the override toggle
        /// instead of a tab.
        /// </summary>
        private void InitTabs()
        {
            var tabBar = root.Q("TabBar");

            tabButtonVisibility = tabBar.Q<Button>("Visibility");
            tabButtonMasking = tabBar.Q<Button>("Masking");

            var tabContent = root.Q("TabContent");

            tabVisibility = tabContent.Q("VisibilityTab");
            tabMasking = tabContent.Q("MaskingTab");

            depthMaskToggle = tabMasking.Q<Toggle>("DepthMaskToggle");
            // Each change flips ShowDepthModels instead of copying the event's new value.
            // SetShowMaskModelToggle sets this toggle without firing the callback.
            depthMaskToggle.RegisterValueChangedCallback(_ => controller.ShowDepthModels = !controller.ShowDepthModels);

            tabButtonVisibility.clicked += () => { SwitchTab(tabVisibility, tabButtonVisibility, VisibilityScreenController.TabMode.Visibility); };
            tabButtonMasking.clicked += () => { SwitchTab(tabMasking, tabButtonMasking, VisibilityScreenController.TabMode.Masking); };
        }

        private void InitGallery()
        {
            makingGalleryList = tabMasking.Q("GalleryList");
            VisualElement trash = tabMasking.Q("ScrollContainer");
            ScrollView scroll = trash.Q<ScrollView>("GalleryScrollView");
            VisualElement galleryList = trash.Q<VisualElement>("GalleryList");

            scroll.mouseWheelScrollSize = 10;
            // A click that reaches the gallery list clears the gallery selection by passing null.
            galleryList.RegisterCallback<ClickEvent>(_ => { controller.ToggleSelectedGalleryObject(null); });

            // Starts with an empty gallery, so the list and galleryModels are empty until assets
            // are loaded.
            LoadGalleryModels(new List<ARAssetData>());
        }

        /// <summary>
        /// Changes the mode first, then displays only the chosen tab content and leaves the
        /// selected class on the chosen button alone.
        /// </summary>
        private void SwitchTab(VisualElement tab, Button button, VisibilityScreenController.TabMode mode)
        {
            ChangeObjectsOverride(mode);

            new[] {tabVisibility, tabMasking}.ForEach(x => x.SetDisplay(x == tab));
            new[] {tabButtonVisibility, tabButtonMasking}.Where(x => x != button).ForEach(x => x.RemoveFromClassList("selected"));
            button.AddToClassList("selected");
        }

        /// <summary>
        /// Sets controller.Mode, then adjusts the controls. Visibility and ObjectOverride mirror
        /// each other: one enables the visibility slider, field, header and point keyframes and
        /// disables model keyframes, and the other does the reverse and shows the override panel.
        /// Any other mode only resets the tool to Move and shows the floating controller.
        /// </summary>
        private void ChangeObjectsOverride(VisibilityScreenController.TabMode currentMode)
        {
            controller.Mode = currentMode;

            switch (currentMode)
            {
                case VisibilityScreenController.TabMode.Visibility:
                    // SetValueWithoutNotify keeps the toggle in step without firing its callback,
                    // which would call this method again.
                    overrideObjectsToggle.SetValueWithoutNotify(false);
                    controller.ModelsController.HideFloatingController = false;
                    controller.ModelsController.SetNewTool(Tool.Move);

                    visibilityField.RemoveFromClassList("disabled");
                    visibilitySlider.RemoveFromClassList("disabled");

                    visibilityField.SetEnabled(true);
                    visibilitySlider.SetEnabled(true);
                    visibilityHeader.SetEnabled(true);

                    // The null-conditional call skips the null entries stored for off-screen
                    // points.
                    foreach (var keyframe in keyframes)
                        keyframe.Value?.SetEnabled(true);
                    foreach (var keyframeModel in keyframesModels)
                        keyframeModel.Value?.SetEnabled(false);

                    objectVisibilityParent.SetDisplay(false);
                    break;

                case VisibilityScreenController.TabMode.ObjectOverride:

                    overrideObjectsToggle.SetValueWithoutNotify(true);
                    // ObjectOverride hides the floating model controller and uses the Select tool
                    // instead of Move.
                    controller.ModelsController.HideFloatingController = true;
                    controller.ModelsController.SetNewTool(Tool.Select);

                    visibilityField.AddToClassList("disabled");
                    visibilitySlider.AddToClassList("disabled");

                    visibilityField.SetEnabled(false);
                    visibilitySlider.SetEnabled(false);

                    visibilityHeader.SetEnabled(false);
                    foreach (var keyframe in keyframes)
                        keyframe.Value?.SetEnabled(false);
                    foreach (var keyframeModel in keyframesModels)
                        keyframeModel.Value?.SetEnabled(true);

                    objectVisibilityParent.SetDisplay(true);

                    // Entering override mode fills the override fields from the current model
                    // selection right away.
                    UpdateOverrideVisibilityValue();
                    break;

                default:
                    controller.ModelsController.SetNewTool(Tool.Move);
                    controller.ModelsController.HideFloatingController = false;
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the gallery from items sorted by Name, ignoring case. For example "bench",
        /// "Arch" and "car" become Arch, bench, car, with indexes 0, 1 and 2 passed to GalleryItem.
        /// Selection and replacement state are reapplied at the end because every item is new.
        /// </summary>
        public void LoadGalleryModels(List<ARAssetData> items)
        {
            makingGalleryList.Clear();
            galleryModels.Clear();
            // OrderBy builds a new list, so the caller's list keeps its order.
            items = items.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
            for (int i = 0; i < items.Count; i++)
            {
                ARAssetData data = items[i];
                TemplateContainer gallery = galleryObjectAsset.Instantiate();
                makingGalleryList.Add(gallery);
                var item = new GalleryItem(gallery, data, i, true);
                // data is declared inside the loop, so each click handler captures its own asset.
                item.Clicked += () => controller.ToggleSelectedGalleryObject(data);
                galleryModels.Add(item);
            }

            TooltipCreation(makingGalleryList);
            UpdateGalleryModels();
            ShowReplaceGalleryModels(replacementActive);
        }

        public void UpdateGalleryModels()
        {
            // An item is marked selected when its Data == the controller's SelectedGalleryModel;
            // every other item is unmarked.
            galleryModels.ForEach(x => x.Selected = x.Data == controller.SelectedGalleryModel);
        }

        /// <summary>
        /// A click on empty timeline without Shift or Ctrl clears the current mode's selection by
        /// calling its select method with no ids. With a modifier held the selection is kept, since
        /// the modifiers mean add or subtract elsewhere on this screen.
        /// </summary>
        private void OnTimelineClick()
        {
            switch (controller.Mode)
            {
                case VisibilityScreenController.TabMode.Visibility:
                    if (!ScreenInput.GetShift() && !ScreenInput.GetCtrl())
                        controller.VisibilityController.AllPoints.SelectPoints();
                    break;

                case VisibilityScreenController.TabMode.ObjectOverride:
                    if (!ScreenInput.GetShift() && !ScreenInput.GetCtrl())
                    {
                        controller.ModelsController.SelectModels();
                    }

                    // ObjectOverride refreshes the override fields after every click, even when a
                    // modifier kept the selection.
                    UpdateOverrideVisibilityValue();
                    break;

                case VisibilityScreenController.TabMode.Masking:
                    if (!ScreenInput.GetShift() && !ScreenInput.GetCtrl())
                    {
                        controller.ModelsController.SelectModels();
                    }

                    break;
                case VisibilityScreenController.TabMode.Animation:

                    if (!ScreenInput.GetShift() && !ScreenInput.GetCtrl())
                    {
                        controller.AnimationController.ClearSelection();
                    }

                    break;
            }
        }

        private void OnShowObjectsClick(bool isOn)
        {
            // Also called with false from OnDisable, so override visibility is turned off when the
            // screen goes away.
            if (controller != null)
            {
                controller.VisibilityController?.SetOverrideVisibility(isOn);
            }
        }

        /// <summary>
        /// Draws the drag rectangle and updates the selection live while dragging. Both corners are
        /// clamped into the timeline bounds. For example, a drag from (-20, 10) to (50, 80) in a
        /// 300 by 60 view gives x from 0 to 50 and y from 10 to 60.
        /// </summary>
        private void OnRectSelectionDrag(Vector2 startPos, Vector2 endPos)
        {
            float xMin = Mathf.Clamp(Mathf.Min(startPos.x, endPos.x), 0, timelineView.resolvedStyle.width);
            float xMax = Mathf.Clamp(Mathf.Max(startPos.x, endPos.x), 0, timelineView.resolvedStyle.width);
            float yMin = Mathf.Clamp(Mathf.Min(startPos.y, endPos.y), 0, timelineView.resolvedStyle.height);
            float yMax = Mathf.Clamp(Mathf.Max(startPos.y, endPos.y), 0, timelineView.resolvedStyle.height);
            var rect = new Rect(new Vector2(xMin, yMin), new Vector2(xMax - xMin, yMax - yMin));
            // Under 2 pixels in either direction the rectangle is hidden and the selection is left
            // unchanged.
            if (rect.width < 2 || rect.height < 2)
            {
                timelineSelectionRect.SetDisplay(false);
                return;
            }

            timelineSelectionRect.SetDisplay(true);
            timelineSelectionRect.style.left = rect.xMin;
            timelineSelectionRect.style.top = rect.yMin;
            timelineSelectionRect.style.width = rect.width;
            timelineSelectionRect.style.height = rect.height;
            // Shift adds, Ctrl subtracts, and otherwise the rectangle replaces the selection.
            // Shift wins when both are held.
            SelectionMode selectionMode = ScreenInput.GetShift()
                ? SelectionMode.Add
                : ScreenInput.GetCtrl()
                    ? SelectionMode.Subtract
                    : SelectionMode.Replace;

            // Animation keys are offered to the animation controller in every mode. A key counts
            // as inside when its element's resolved left/top corner lies in the rectangle.
            controller.AnimationController.AddToSelection(keyframesAnimation.Where(x => x.Value != null && rect.Contains(new Vector2(x.Value.resolvedStyle.left, x.Value.resolvedStyle.top))).Select(x => x.Key).ToList(), selectionMode);

            // For the other modes, the new id list is built here and then pushed to the controller
            // that owns the mode.
            if (controller.Mode != VisibilityScreenController.TabMode.Animation)
            {
                IReadOnlyCollection<Guid> selectedModels =
                    (controller.Mode switch
                    {
                        VisibilityScreenController.TabMode.Visibility => controller.VisibilityController.AllPoints.SelectedPoints,
                        VisibilityScreenController.TabMode.ObjectOverride => controller.ModelsController.SelectedModelIds,
                        VisibilityScreenController.TabMode.Masking => controller.ModelsController.SelectedModelIds,
                        VisibilityScreenController.TabMode.Animation => controller.AnimationController.SelectedKeyframes.Select(k => k.Guid).ToList(),
                        _ => throw new ArgumentOutOfRangeException()
                    });

                // In Masking mode animated models are filtered out, so a rectangle selects only
                // static masking models.
                var baseIds = controller.Mode switch
                {
                    VisibilityScreenController.TabMode.Visibility => keyframes,
                    VisibilityScreenController.TabMode.ObjectOverride => keyframesModels,
                    VisibilityScreenController.TabMode.Masking => FilterOutAnimatedModels(keyframes),
                    VisibilityScreenController.TabMode.Animation => keyframesAnimation,
                    _ => throw new ArgumentOutOfRangeException()
                };

                var newIds = baseIds.Where(x => x.Value != null && rect.Contains(new Vector2(x.Value.resolvedStyle.left, x.Value.resolvedStyle.top))).Select(x => x.Key).ToList();

                // Example with current selection {A, B} and rectangle hits {B, C}: Add yields B,
                // C, A, B; Subtract yields {A}; Replace yields {B, C}.
                switch (selectionMode)
                {
                    case SelectionMode.Add:
                        newIds.AddRange(selectedModels);
                        break;
                    case SelectionMode.Subtract:
                        newIds = selectedModels.Except(newIds).ToList();
                        break;
                    case SelectionMode.Replace:
                        // Already have the new selection
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                switch (controller.Mode)
                {
                    case VisibilityScreenController.TabMode.Visibility:
                        controller.VisibilityController.AllPoints.SelectPoints(newIds);
                        break;

                    case VisibilityScreenController.TabMode.Masking:
                    case VisibilityScreenController.TabMode.ObjectOverride:
                        controller.ModelsController.SelectModels(newIds.ToArray());
                        break;
                }
            }

            // The override fields reflect the selection just made.
            UpdateOverrideVisibilityValue();
        }

        /// <summary>
        /// Keeps only entries whose model exists in the scene and has no animation keys. The result
        /// is a new dictionary, so the caller's map is not changed.
        /// </summary>
        private Dictionary<Guid, VisualElement> FilterOutAnimatedModels(Dictionary<Guid, VisualElement> models)
        {
            return models
                .Where(x =>
                {
                    var model = controller.SceneController.GetModel(x.Key);
                    if (model == null)
                        return false;

                    return model.Animation.IsNullOrEmpty();
                })
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        private void OnRectSelectionEnd()
        {
            timelineSelectionRect.SetDisplay(false);
        }

        /// <summary>
        /// Full rebuild. Every element in all six maps is detached and the maps are cleared. Split
        /// markers are then drawn for split points inside the visible ruler range, and after that
        /// the builder for the current mode runs. Selection classes are reapplied in the next
        /// Update through needsUpdateKeyframesSelection.
        /// </summary>
        public override void UpdateKeyframes()
        {
            keyframes.Values.ForEach(x => x?.RemoveFromHierarchy());
            keyframes.Clear();

            keyframesModels.Values.ForEach(x => x?.RemoveFromHierarchy());
            keyframesModels.Clear();

            tempKeyframes.Values.ForEach(x => x?.RemoveFromHierarchy());
            tempKeyframes.Clear();

            splitKeyframes.Values.ForEach(x => x?.RemoveFromHierarchy());
            splitKeyframes.Clear();

            keyframesAnimation.Values.ForEach(x => x?.RemoveFromHierarchy());
            keyframesAnimation.Clear();

            keyframeAreas.Values.ForEach(x => x?.RemoveFromHierarchy());
            keyframeAreas.Clear();

            controller.SceneController.GetSplitPoints().ForEach(x =>
            {
                // Split points carry frames; the ruler works in route distances, so each frame is
                // converted before the visibility test.
                var distance = controller.SceneController.GetDistance(x.Frame);

                if (!timelineRuler.IsDistanceVisible(distance))
                    return;

                var splitKeyframe = CreateSplitKeyframe(x);
                timelineView.Add(splitKeyframe);
                splitKeyframes.Add(x.Id, splitKeyframe);
            });

            switch (controller.Mode)
            {
                case VisibilityScreenController.TabMode.Visibility:
                    UpdateKeyframesVisibility();
                    break;
                case VisibilityScreenController.TabMode.ObjectOverride:
                    UpdateKeyframesVisibility();
                    break;

                case VisibilityScreenController.TabMode.Masking:
                    UpdateKeyframesMasking();
                    break;
                case VisibilityScreenController.TabMode.Animation:
                    UpdateKeyframesAnimation();
                    break;
            }

            needsUpdateKeyframesSelection = true;
        }

        /// <summary>
        /// Refreshes rest-model keyframes after an override edit, mainly for the blue class.
        /// Visible models get an element created if missing, re-attached if detached, and restyled.
        /// Off-screen ones are left as they are.
        /// </summary>
        private void UpdateKeyFramesColors()
        {
            controller.GetModelsRest().OrderBy(x => x.Frame).ForEach(x =>
            {
                if (timelineRuler.IsDistanceVisible(controller.SceneController.GetDistance(x.Frame)))
                {
                    if (!keyframesModels.TryGetValue(x.Id, out VisualElement keyframe))
                    {
                        keyframe = CreateKeyframeModel(x);
                        keyframesModels.Add(x.Id, keyframe);
                    }

                    if (keyframe.parent != timelineView)
                        timelineView.Add(keyframe);

                    UpdateKeyframeModel(keyframe, x);
                }
            });
        }

        /// <summary>
        /// Creates point and temp-point keyframes and syncs rest-model keyframes. Off-screen points
        /// are stored with a null value so their id stays in the map. Rest-model elements are
        /// reused, attached and restyled when on-screen, and detached otherwise.
        /// </summary>
        private void UpdateKeyframesVisibility()
        {
            RemoveUnusedKeyframesModels();
            controller.VisibilityController.VisibilityPoints.GetPoints().ForEach(x =>
            {
                if (!timelineRuler.IsDistanceVisible(x.DistanceOnRoute))
                {
                    keyframes.Add(x.Id, null);
                    return;
                }

                var keyframe = CreateKeyframeVisibility(x);
                timelineView.Add(keyframe);
                keyframes.Add(x.Id, keyframe);
            });

            controller.VisibilityController.AllPoints.TempPoints.ForEach(x =>
            {
                var point = x.point;

                if (!timelineRuler.IsDistanceVisible(point.DistanceOnRoute))
                {
                    tempKeyframes.Add(point.Id, null);
                    return;
                }

                // Temp points are built with temp set to true, which always gives them the
                // selected class.
                var tempKeyframe = CreateKeyframeVisibility(point, true);
                timelineView.Add(tempKeyframe);
                tempKeyframes.Add(point.Id, tempKeyframe);
            });

            // Models are processed in Frame order, and later-added children draw above earlier
            // ones, so later models' markers overlap earlier ones.
            controller.GetModelsRest().OrderBy(x => x.Frame).ForEach(x =>
            {
                if (!keyframesModels.TryGetValue(x.Id, out VisualElement keyframe))
                {
                    keyframe = CreateKeyframeModel(x);
                    keyframesModels.Add(x.Id, keyframe);
                }

                if (timelineRuler.IsDistanceVisible(controller.SceneController.GetDistance(x.Frame)))
                {
                    if (keyframe.parent != timelineView)
                        timelineView.Add(keyframe);

                    UpdateKeyframeModel(keyframe, x);
                    return;
                }

                keyframe.RemoveFromHierarchy();
            });

            // Tooltips are set up for the new timeline children, and the toolbox is refreshed
            // because the point at the cursor may have changed.
            TooltipCreation(timelineView);
            UpdateToolbox();
        }

        /// <summary>
        /// Positions masking-model keyframes, creating missing ones. With animatedModelsOnly, as
        /// LateUpdate calls it, only animated models are touched and static keyframes keep their
        /// place. An animated model's element gets the animated class.
        /// </summary>
        public void UpdateKeyframesMasking(bool animatedModelsOnly = false)
        {
            RemoveUnusedKeyframes();
            var models = !animatedModelsOnly ? controller.GetModelsMask() : controller.GetModelsMask().Where(p => !p.Animation.IsNullOrEmpty());
            models.ForEach(model =>
            {
                if (!keyframes.TryGetValue(model.Id, out VisualElement keyframe))
                {
                    keyframe = CreateKeyframeMasking(model);
                    keyframes.Add(model.Id, keyframe);
                }

                keyframe.EnableInClassList("animated", !model.Animation.IsNullOrEmpty());
                if (timelineRuler.IsDistanceVisible(controller.SceneController.GetDistance(model.Frame)))
                {
                    if (keyframe.parent != timelineView)
                        timelineView.Add(keyframe);

                    // When the model is visible at the target frame, the keyframe follows the
                    // model's frame. Otherwise an animated model is pinned to its first key when
                    // the target is before the animation, or to its last key when after. For keys
                    // spanning frames 100 to 200 and target 50, it sits at frame 100's distance.
                    // If the target is inside the range but the model is hidden, the element stays
                    // where it was.
                    if (model.IsVisible(controller.SceneController.TargetFrame))
                    {
                        UpdateKeyframe(keyframe, model);
                    }
                    else
                    {
                        if (!model.Animation.IsNullOrEmpty())
                        {
                            if (model.Animation.First().Frame > controller.SceneController.TargetFrame)
                            {
                                UpdateKeyframe(keyframe, model.Animation.First());
                            }
                            else if (model.Animation.Last().Frame < controller.SceneController.TargetFrame)
                            {
                                UpdateKeyframe(keyframe, model.Animation.Last());
                            }
                        }
                    }
                }
                else
                {
                    keyframe.RemoveFromHierarchy();
                }
            });
        }

        /// <summary>
        /// Draws the active model's keys and does nothing when no model is active or it has no
        /// keys. When the model hides outside its animation range, a shaded area is also added
        /// between each pair of consecutive keys in list order.
        /// </summary>
        private void UpdateKeyframesAnimation()
        {
            if (controller.AnimationController.ActiveModel == null || controller.AnimationController.ActiveModel.Animation.IsNullOrEmpty())
                return;

            RemoveUnusedKeyframes();

            // The first key has no predecessor, so n keys give at most n - 1 areas.
            ARAnimationKey? previousKey = null;
            controller.AnimationController.ActiveModel.Animation.ForEach(key =>
            {
                if (!keyframesAnimation.TryGetValue(key.Guid, out VisualElement keyframe))
                {
                    keyframe = CreateKeyframeAnimation(key);
                    keyframesAnimation.Add(key.Guid, keyframe);
                }

                if (timelineRuler.IsDistanceVisible(GetAnimationKeyDistance(key)))
                {
                    if (keyframe.parent != timelineView)
                        timelineView.Add(keyframe);

                    UpdateKeyframe(keyframe, key);
                }
                else
                {
                    keyframe.RemoveFromHierarchy();
                }

                if (controller.AnimationController.ActiveModel.IsHiddenOutsideAnimationRange && previousKey != null)
                {
                    var keyframeArea = CreateKeyframeArea(previousKey.Value, key);
                    if (keyframeArea != null)
                    {
                        timelineView.Add(keyframeArea);
                        keyframeAreas.Add(previousKey.Value.Guid, keyframeArea);
                    }
                }

                previousKey = key;
            });
        }

        private void RemoveUnusedKeyframes()
        {
            // Null entries are dropped first, so keyframes[key] below is never null.
            keyframes = keyframes.Where(x => x.Value != null).ToDictionary(x => x.Key, x => x.Value);
            var modelIds = controller.GetModelsMask().Select(x => x.Id).ToHashSet();
            // Keys are copied with ToList because the dictionary is modified inside the loop.
            // Elements whose id is no longer among GetModelsMask are detached and removed.
            foreach (var key in keyframes.Keys.ToList().Where(key => !modelIds.Contains(key)))
            {
                keyframes[key].RemoveFromHierarchy();
                keyframes.Remove(key);
            }
        }

        private void RemoveUnusedKeyframesModels()
        {
            // Same pass as RemoveUnusedKeyframes, but checked against GetModelsRest.
            keyframesModels = keyframesModels.Where(x => x.Value != null).ToDictionary(x => x.Key, x => x.Value);
            var modelIds = controller.GetModelsRest().Select(x => x.Id).ToHashSet();
            foreach (var key in keyframesModels.Keys.ToList().Where(key => !modelIds.Contains(key)))
            {
                keyframesModels[key].RemoveFromHierarchy();
                keyframesModels.Remove(key);
            }
        }

        /// <summary>
        /// Places a model keyframe horizontally at its frame's route distance and vertically by its
        /// PositionOffset.x through TopKeyframeMargin. The tooltip shows the name and distance from
        /// start with at most one decimal: 12.34 prints as 12.3m and 12 as 12m.
        /// </summary>
        private void UpdateKeyframe(VisualElement keyframe, ARModelEditor obj)
        {
            if (keyframe == null || obj == null)
                return;

            var distance = controller.SceneController.GetDistance(obj.Frame);
            var distanceFromStart = controller.GetDistanceFromStart(distance);
            
            keyframe.style.top = TopKeyframeMargin(obj.PositionOffset);
            keyframe.style.left = timelineRuler.LocalPositionFromDistance(distance, true);
            keyframe.Q(className: "keyframe__point").tooltip = $"{obj.Name} {distanceFromStart:0.#}m";
        }

        private void UpdateKeyframe(VisualElement keyframe, ARAnimationKey key)
        {
            if (keyframe == null)
                return;

            var distance = GetAnimationKeyDistance(key);
            var distanceFromStart = controller.GetDistanceFromStart(distance);
            
            // Animation keys always sit at half height, whatever the model's offset.
            keyframe.style.top = new Length(50, LengthUnit.Percent);
            keyframe.style.left = timelineRuler.LocalPositionFromDistance(distance, true);
            keyframe.Q(className: "keyframe__point").tooltip = $"Key point {distanceFromStart:0.#}m";
        }

        private float GetAnimationKeyDistance(ARAnimationKey key)
        {
            return controller.SceneController.GetDistance(key.Frame);
        }

        /// <summary>
        /// Rest-model keyframes sit at 66% height, below visibility points at 33%. The blue class
        /// marks models that have CustomVisibility.
        /// </summary>
        private void UpdateKeyframeModel(VisualElement keyframe, ARModelEditor obj)
        {
            if (keyframe == null || obj == null)
                return;

            var distance = controller.SceneController.GetDistance(obj.Frame);
            var distanceFromStart = controller.GetDistanceFromStart(distance);

            keyframe.style.top = new Length(66, LengthUnit.Percent);
            keyframe.style.left = timelineRuler.LocalPositionFromDistance(distance, true);
            var point = keyframe.Q(className: "keyframe__point");
            point.SetClass("blue", obj.CustomVisibility);
            point.tooltip = $"{obj.Name} {distanceFromStart:0.#}m";
        }

        /// <summary>
        /// Maps PositionOffset.x, clamped to -3..3, onto a quarter to three quarters of the
        /// timeline height. With a height of 100 and x = 1.5 the percent is 0.25 and the top is 50
        /// + 12.5 = 62.5; x = 5 is clamped to 3 and gives 75.
        /// </summary>
        private float TopKeyframeMargin(Vector3 positionOffset)
        {
            float timelineHeight = timelineView.resolvedStyle.height;

            // float.IsNormal is false for 0, NaN, infinity and subnormals, such as a height that
            // has not been resolved yet; the keyframe is then put at the top.
            if (!float.IsNormal(timelineHeight))
                return 0;

            var percent = Mathf.Clamp(positionOffset.x, -3, 3) / 6;
            var half = timelineHeight / 2;
            return half + half * percent;
        }

        protected override void Update()
        {
            base.Update();

            if (needsUpdateKeyframesSelection)
            {
                UpdateKeyframesSelection();
                needsUpdateKeyframesSelection = false;
            }

            // In ObjectOverride the avatar distance depends on the current frame, so the fields
            // are refreshed once the frame moves while models are selected.
            if (controller.Mode == VisibilityScreenController.TabMode.ObjectOverride
                && (lastUpdatedFrame != controller.SceneController.CurrentFrame
                    && controller.ModelsController.SelectedModels.Count > 0))
            {
                UpdateOverrideVisibilityValue();
            }
        }

        private void LateUpdate()
        {
            // Consumes the flag set by CurrentDistanceChanged and repositions only the animated
            // masking keyframes.
            if (NeedUpdateAnimatedKeyframes)
            {
                UpdateKeyframesMasking(true);
                NeedUpdateAnimatedKeyframes = false;
            }
        }

        /// <summary>
        /// Applies the selection classes for the current mode, then refreshes the override fields.
        /// </summary>
        public void UpdateKeyframesSelection()
        {
            switch (controller.Mode)
            {
                case VisibilityScreenController.TabMode.Visibility:
                case VisibilityScreenController.TabMode.ObjectOverride:
                    UpdateKeyframesSelectionVisibility();
                    break;
                case VisibilityScreenController.TabMode.Masking:
                    UpdateKeyframesSelectionMask();
                    break;
                case VisibilityScreenController.TabMode.Animation:
                    UpdateKeyframesSelectionAnimation();
                    break;
            }

            UpdateOverrideVisibilityValue();
        }

        /// <summary>
        /// Clears the selected class on all masking keyframes and re-sorts the timeline children.
        /// It then marks the selected ones and brings them to the front. The sort runs even when
        /// nothing is selected, so draw order stays by position.
        /// </summary>
        public void UpdateKeyframesSelectionMask()
        {
            keyframes.Values.Where(x => x != null).ForEach(x => x.Q(className: "keyframe__point").RemoveFromClassList("selected"));

            SortKeyframes();

            if (controller.ModelsController.SelectedModelIds.Count <= 0)
                return;

            VisualElement[] selectedPoints = keyframes
                .Where(x => x.Value != null && controller.ModelsController.SelectedModelIds.Contains(x.Key))
                .Select(x => x.Value)
                .ToArray();

            // Declared after its call, which C# allows for local functions. Non-keyframe children
            // sort before keyframes, and keyframes sort by resolved left. Since later children
            // draw on top, points further right overlap those to their left.
            void SortKeyframes()
            {
                timelineView.Sort((x, y) =>
                {
                    if (!x.ClassListContains("keyframe"))
                    {
                        return y.ClassListContains("keyframe") ? -1 : 0;
                    }

                    if (!y.ClassListContains("keyframe"))
                        return 1;

                    return x.resolvedStyle.left.CompareTo(y.resolvedStyle.left);
                });
            }

            if (selectedPoints.Length == 0)
                return;

            foreach (VisualElement selectedPoint in selectedPoints)
            {
                selectedPoint.Q(className: "keyframe__point").AddToClassList("selected");
                // BringToFront moves the element to the end of its parent, so selected points draw
                // above every unselected one.
                selectedPoint.BringToFront();
            }
        }

        /// <summary>
        /// Styles only rest-model keyframes from the ModelsController selection. Visibility points
        /// get their selected class when CreateKeyframeVisibility builds them.
        /// </summary>
        public void UpdateKeyframesSelectionVisibility()
        {
            keyframesModels.Values.Where(x => x != null).ForEach(x => x.Q(className: "keyframe__point").RemoveFromClassList("selected"));

            timelineView.Sort((x, y) =>
            {
                if (!x.ClassListContains("keyframe"))
                {
                    return y.ClassListContains("keyframe") ? -1 : 0;
                }

                if (!y.ClassListContains("keyframe"))
                    return 1;

                return x.resolvedStyle.left.CompareTo(y.resolvedStyle.left);
            });

            if (controller.ModelsController.SelectedModelIds.Count <= 0)
                return;

            VisualElement[] selectedPoints = keyframesModels
                .Where(x => x.Value != null && controller.ModelsController.SelectedModelIds.Contains(x.Key))
                .Select(x => x.Value)
                .ToArray();

            if (selectedPoints.Length == 0)
                return;

            foreach (VisualElement selectedPoint in selectedPoints)
            {
                selectedPoint.Q(className: "keyframe__point").AddToClassList("selected");
                selectedPoint.BringToFront();
            }
        }

        private void UpdateKeyframesSelectionAnimation()
        {
            keyframesAnimation.Values.Where(x => x != null).ForEach(x => x.Q(className: "keyframe__point").RemoveFromClassList("selected"));

            // A key's element is marked selected when its Guid is among the animation controller's
            // selected keys.
            var guids = controller.AnimationController.SelectedKeyframes.Select(x => x.Guid);
            var selectedPoints = keyframesAnimation.Where(x => x.Value != null && guids.Contains(x.Key)).Select(x => x.Value).ToArray();
            foreach (VisualElement selectedPoint in selectedPoints)
            {
                selectedPoint.Q(className: "keyframe__point").AddToClassList("selected");
                selectedPoint.BringToFront();
            }
        }

        /// <summary>
        /// In Visibility mode both keyframe controls show whether a point sits at the cursor, and
        /// the slider and field show the current state without firing callbacks. In Animation mode
        /// only the global control is updated, from CurrentFrameKey. Masking and ObjectOverride
        /// have no toolbox values to refresh.
        /// </summary>
        protected override void UpdateToolbox()
        {
            switch (controller.Mode)
            {
                case VisibilityScreenController.TabMode.Visibility:
                    var point = controller.VisibilityController.VisibilityPoints.GetCurrentPoint();
                    visibilityKeyframeControl.SetCurrentPositionActive(point != null);
                    globalKeyframeControl.SetCurrentPositionActive(point != null);

                    var visibility = controller.VisibilityController.VisibilityPoints.GetCurrentState();
                    visibilitySlider.SetValueWithoutNotify(visibility);
                    visibilityField.SetValueWithoutNotify(visibility);
                    break;
                case VisibilityScreenController.TabMode.Masking:
                    break;
                case VisibilityScreenController.TabMode.ObjectOverride:
                    break;
                case VisibilityScreenController.TabMode.Animation:
                    var animationPoint = controller.AnimationController.CurrentFrameKey;
                    globalKeyframeControl.SetCurrentPositionActive(animationPoint != null);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Moves the target frame so the cursor sits e.newValue distance units before the first
        /// selected model. For example, a model at 200 and a value of 30 give the frame at 170. It
        /// does nothing without a selection.
        /// </summary>
        public void ChangeCameraDistance(ChangeEvent<float> e)
        {
            if (controller.ModelsController.SelectedModels.Count == 0)
            {
                return;
            }

            ARModelEditor firstModel = controller.ModelsController.SelectedModels.First();

            var selectFrame = controller.SceneController.GetFrame(controller.SceneController.GetDistance(firstModel.Frame) - e.newValue);
            controller.SceneController.SetTargetFrame(selectFrame, false);
        }

        /// <summary>
        /// Creates a point at the cursor distance when none exists there. Otherwise it changes the
        /// current point's value and keeps its frame.
        /// </summary>
        private void OnVisibilityValueChanged(ChangeEvent<float> e)
        {
            ARVisibilityModel current = controller.VisibilityController.VisibilityPoints.GetCurrentPoint();
            if (current == null)
            {
                controller.VisibilityController.VisibilityPoints.AddPoint(controller.TimelineCursorDistance, e.newValue);
            }
            else
            {
                controller.VisibilityController.VisibilityPoints.ChangePoint(current.Id, current.Frame, e.newValue);
            }
        }

        /// <summary>
        /// Converts the entered distance into a frame count for each selected model. For a model at
        /// distance 120 and input 20, the frame at 100 is found, and Visibility becomes the model's
        /// frame minus that frame. Negative input is treated as 0.
        /// </summary>
        private void OnOverrideVisibilityValueChanged(ChangeEvent<float> e)
        {
            float visibility = Math.Max(0, e.newValue);
            foreach (var model in controller.ModelsController.SelectedModels)
            {
                float visibilityFrames = model.Frame - controller.SceneController.GetFrame(controller.SceneController.GetDistance(model.Frame) - visibility);
                model.CustomVisibility = true;
                model.Visibility = visibilityFrames;
            }

            UpdateOverrideVisibilityValue();

            // update visualize colors
            UpdateKeyFramesColors();
        }

        /// <summary>
        /// Clears the override on every selected model and zeroes its frame count, then refreshes
        /// the fields and the blue markers.
        /// </summary>
        public void RemoveVisibilityOverride()
        {
            foreach (var model in controller.ModelsController.SelectedModels)
            {
                model.CustomVisibility = false;
                model.Visibility = 0;
            }

            UpdateOverrideVisibilityValue();

            // update visualize colors
            UpdateKeyFramesColors();
        }

        /// <summary>
        /// Uses the gap between the first selected model and the cursor as the visibility distance
        /// for all selected models, clamped at 0. For example, a model at 150 with the cursor at
        /// 110 gives 40. Each model then gets the number of frames covering 40 units before its own
        /// frame.
        /// </summary>
        public void ApplyCameraDistanceToObjects()
        {
            if (controller.ModelsController.SelectedModels.Count == 0)
            {
                return;
            }

            ARModelEditor firstModel = controller.ModelsController.SelectedModels.First();
            float distanceFromObject = controller.SceneController.GetDistance(firstModel.Frame) - controller.SceneController.GetDistance(controller.SceneController.CurrentFrame);
            distanceFromObject = Mathf.Max(0, distanceFromObject);

            foreach (ARModelEditor point in controller.ModelsController.SelectedModels)
            {
                point.CustomVisibility = true;
                point.Visibility = Mathf.Max(point.Frame - controller.SceneController.GetFrame(controller.SceneController.GetDistance(point.Frame) - distanceFromObject));
            }

            UpdateOverrideVisibilityValue();

            // update visualize colors
            UpdateKeyFramesColors();
        }

        /// <summary>
        /// Refreshes the override panel from the selection. The fields and the apply button are
        /// enabled only when something is selected. The remembered frame lets Update skip refreshes
        /// while the frame stays the same.
        /// </summary>
        private void UpdateOverrideVisibilityValue()
        {
            lastUpdatedFrame = controller.SceneController.CurrentFrame;
            visibilityOverrideField.SetEnabled(controller.ModelsController.SelectedModels.Count > 0);
            avatarDistanceField.SetEnabled(controller.ModelsController.SelectedModels.Count > 0);
            applyDistanceButton.SetEnabled(controller.ModelsController.SelectedModels.Count > 0);
            switch (controller.ModelsController.SelectedModels.Count)
            {
                case 0:
                    // With no selection both fields hold NaN, the override field gets the
                    // undefined placeholder, and Remove is disabled.
                    visibilityOverrideField.SetValueWithoutNotify(float.NaN);
                    avatarDistanceField.SetValueWithoutNotify(float.NaN);
                    visibilityOverrideField.textEdition.placeholder = I18n.Ugc.Get("visibilityScreenUndefindedPlaceholder");
                    removeOverrideButton.SetEnabled(false);
                    break;
                case 1:
                    ARModelEditor selectedModel = controller.ModelsController.SelectedModels.First();
                    float visibility = selectedModel.Visibility;
                    // Distance from the cursor to the model, positive when the model lies beyond
                    // the cursor on the route.
                    float currentDistance = controller.SceneController.GetDistance(selectedModel.Frame) - controller.SceneController.GetDistance(controller.SceneController.CurrentFrame);
                    avatarDistanceField.SetValueWithoutNotify(currentDistance);

                    // Converts the stored frame count back to a distance: the model's distance
                    // minus the distance of the frame Visibility frames earlier.
                    float visibilityDistance = controller.SceneController.GetDistance(selectedModel.Frame) - controller.SceneController.GetDistance(selectedModel.Frame - visibility);
                    visibilityOverrideField.SetValueWithoutNotify(selectedModel.CustomVisibility ? visibilityDistance : float.NaN);
                    removeOverrideButton.SetEnabled(selectedModel.CustomVisibility);

                    var placeholderkey = selectedModel.CustomVisibility ? "visibilityScreenMixedPlaceholder" : "visibilityScreenUndefindedPlaceholder";
                    visibilityOverrideField.textEdition.placeholder = I18n.Ugc.Get(placeholderkey);
                    break;

                default:

                    ARModelEditor firstModel = controller.ModelsController.SelectedModels.First();
                    float firstActualVisibility = controller.SceneController.GetDistance(firstModel.Frame) - controller.SceneController.GetDistance(firstModel.Frame - firstModel.Visibility);
                    float firstCurrentDistance = controller.SceneController.GetDistance(firstModel.Frame) - controller.SceneController.GetDistance(controller.SceneController.CurrentFrame);
                    avatarDistanceField.SetValueWithoutNotify(firstCurrentDistance);

                    var isOverride = firstModel.CustomVisibility;
                    foreach (ARModelEditor otherModels in controller.ModelsController.SelectedModels)
                    {
                        float distance = controller.SceneController.GetDistance(otherModels.Frame) - controller.SceneController.GetDistance(otherModels.Frame - otherModels.Visibility);
                        // Stops at the first model whose override flag or visibility distance
                        // differs from the first model's. The field then shows NaN with the mixed
                        // placeholder and Remove stays enabled.
                        if (isOverride != otherModels.CustomVisibility || Mathf.Abs(firstActualVisibility - distance) > SameDistanceEpsilon)
                        {
                            visibilityOverrideField.SetValueWithoutNotify(float.NaN);
                            visibilityOverrideField.textEdition.placeholder = I18n.Ugc.Get("visibilityScreenMixedPlaceholder");
                            removeOverrideButton.SetEnabled(true);
                            return;
                        }
                    }

                    // All selected models agree, so the first model's value stands for the whole
                    // selection.
                    visibilityOverrideField.SetValueWithoutNotify(firstModel.CustomVisibility ? firstActualVisibility : float.NaN);
                    removeOverrideButton.SetEnabled(firstModel.CustomVisibility);
                    var key = firstModel.CustomVisibility ? "visibilityScreenMixedPlaceholder" : "visibilityScreenUndefindedPlaceholder";
                    visibilityOverrideField.textEdition.placeholder = I18n.Ugc.Get(key);
                    break;
            }
        }

        /// <summary>
        /// Builds a visibility-point or other positioned-object keyframe. It is enabled only in
        /// Visibility mode, and visibility points sit at 33% height while other objects sit at 66%.
        /// A click selects, a double-click jumps to the point, and a drag is handed to the timeline
        /// manipulator.
        /// </summary>
        private TemplateContainer CreateKeyframeVisibility(ARPositionedObject keyPoint, bool temp = false)
        {
            var newKeyframe = keyframeAsset.Instantiate();
            newKeyframe.SetEnabled(controller.Mode == VisibilityScreenController.TabMode.Visibility);
            newKeyframe.AddToClassList("keyframe");
            newKeyframe.style.position = Position.Absolute;
            newKeyframe.style.top = keyPoint is ARVisibilityModel ? new Length(33, LengthUnit.Percent) : new Length(66, LengthUnit.Percent);
            newKeyframe.style.left = timelineRuler.LocalPositionFromDistance(keyPoint.DistanceOnRoute, true);

            var point = newKeyframe.Q(className: "keyframe__point");
            var manipulator = new BaseCapturingPointerManipulator(MouseButton.LeftMouse)
            {
                OnClick = _ => KeyPointClickedVisibility(keyPoint.Id),
                OnDoubleClick = _ => controller.VisibilityController.AllPoints.JumpToPoint(keyPoint),
            };

            // The drag handler is set after construction because it passes the manipulator itself
            // to OnDragPointVisibility.
            manipulator.OnDrag = (pos, _) =>
            {
                OnDragPointVisibility(keyPoint.Id, pos, manipulator);
            };
            point.AddManipulator(manipulator);

            // A permanent point that also has a temp copy gets the shadow class.
            if (!temp && controller.VisibilityController.AllPoints.TempPoints.Any(x => x.point.Id == keyPoint.Id))
            {
                point.AddToClassList("shadow");
            }

            if (temp || controller.VisibilityController.AllPoints.SelectedPoints.Contains(keyPoint.Id))
            {
                point.AddToClassList("selected");
            }

            // The tooltip depends on the object type and shows the distance from start with at
            // most one decimal; any other type gets no tooltip.
            switch (keyPoint)
            {
                case ARVisibilityModel visibilityModel:
                    var distance = controller.GetDistanceFromStart(visibilityModel.DistanceOnRoute);
                    point.tooltip = $"Visibility {visibilityModel.Visibility:0.#} at {distance:0.#}m";
                    break;

                case ARLaneWidthModel laneWidthModel:

                    var widthPointDistance = controller.GetDistanceFromStart(laneWidthModel.DistanceOnRoute);
                    point.tooltip = $"Width {laneWidthModel.Left:0.#} - {laneWidthModel.Right:0.#} at {widthPointDistance:0.#}m";
                    break;
            }

            return newKeyframe;
        }

        /// <summary>
        /// Builds a masking-model keyframe placed by UpdateKeyframe. A click selects, a
        /// double-click jumps to the model, and a drag is handed to the timeline manipulator.
        /// </summary>
        private TemplateContainer CreateKeyframeMasking(ARModelEditor obj)
        {
            var newKeyframe = keyframeAsset.Instantiate();

            newKeyframe.AddToClassList("keyframe");
            newKeyframe.style.position = Position.Absolute;

            var point = newKeyframe.Q(className: "keyframe__point");
            var manipulator = new BaseCapturingPointerManipulator(MouseButton.LeftMouse)
            {
                OnClick = _ => KeyPointClickedMasking(obj),
                OnDoubleClick = _ => JumpToModel(obj.Id),
            };

            manipulator.OnDrag = (pos, _) =>
            {
                OnDragPointMasking(obj.Id, pos, manipulator);
            };
            point.AddManipulator(manipulator);
            point.RegisterCallback<MouseEnterEvent>(_ => TooltipHandler.StartHover(point));
            UpdateKeyframe(newKeyframe, obj);
            return newKeyframe;
        }

        /// <summary>
        /// Builds an animation-key keyframe at half height. A click changes the key selection, a
        /// double-click jumps to the key, and a drag starts a key drag in the animation controller.
        /// </summary>
        private TemplateContainer CreateKeyframeAnimation(ARAnimationKey key)
        {
            var newKeyframe = keyframeAsset.Instantiate();

            newKeyframe.AddToClassList("keyframe");
            newKeyframe.style.position = Position.Absolute;

            var point = newKeyframe.Q(className: "keyframe__point");
            var manipulator = new BaseCapturingPointerManipulator(MouseButton.LeftMouse)
            {
                OnClick = _ => KeyPointClickedAnimation(key),
                OnDoubleClick = _ => JumpToModel(key),
            };

            manipulator.OnDrag = (pos, _) => { OnStartDragAnimation(key.Guid, pos, manipulator); };

            point.AddManipulator(manipulator);
            point.RegisterCallback<MouseEnterEvent>(_ => TooltipHandler.StartHover(point));
            UpdateKeyframe(newKeyframe, key);
            return newKeyframe;
        }

        /// <summary>
        /// Builds a rest-model keyframe. It is enabled in every mode except Visibility and blue
        /// when the model has a custom visibility. UpdateKeyframe sets its first position, and
        /// callers then apply UpdateKeyframeModel, which resets the height to 66%.
        /// </summary>
        private TemplateContainer CreateKeyframeModel(ARModelEditor obj)
        {
            var newKeyframe = keyframeAsset.Instantiate();
            newKeyframe.SetEnabled(controller.Mode != VisibilityScreenController.TabMode.Visibility);
            newKeyframe.AddToClassList("keyframe");
            newKeyframe.style.position = Position.Absolute;

            var point = newKeyframe.Q(className: "keyframe__point");
            var manipulator = new BaseCapturingPointerManipulator(MouseButton.LeftMouse)
            {
                OnClick = _ => KeyPointClickedModel(obj),
                OnDoubleClick = _ => JumpToModel(obj.Id),
            };
            point.SetClass("blue", obj.CustomVisibility);
            manipulator.OnDrag = (pos, _) =>
            {
                OnDragPointModel(obj.Id, pos, manipulator);
            };
            point.AddManipulator(manipulator);
            point.RegisterCallback<MouseEnterEvent>(_ => TooltipHandler.StartHover(point));
            UpdateKeyframe(newKeyframe, obj);
            return newKeyframe;
        }

        /// <summary>
        /// Does nothing when the scene has no model for the id. Otherwise it seeks to the frame
        /// GetFrame returns for the model's frame with -8 as its second argument.
        /// </summary>
        private void JumpToModel(Guid modelId)
        {
            var model = controller.SceneController.GetModel(modelId);
            if (model == null)
                return;

            var frame = controller.SceneController.GetFrame(model.Frame, -8);
            controller.ScenePositionController.SeekFrame(frame);
        }

        private void KeyPointClickedAnimation(ARAnimationKey key)
        {
            // Shift adds the key, Ctrl subtracts it, and otherwise the clicked key alone becomes
            // the selection.
            SelectionMode selectionMode = ScreenInput.GetShift()
                ? SelectionMode.Add
                : ScreenInput.GetCtrl()
                    ? SelectionMode.Subtract
                    : SelectionMode.Replace;

            controller.AnimationController.AddToSelection(new List<ARAnimationKey> {key}, selectionMode);
        }

        private void JumpToModel(ARAnimationKey key)
        {
            controller.AnimationController.JumpToKey(key);
        }

        /// <summary>
        /// Shift passes true and Ctrl passes false to SelectPoint; a plain click replaces the
        /// selection with this point alone.
        /// </summary>
        private void KeyPointClickedVisibility(Guid id)
        {
            if (ScreenInput.GetShift())
            {
                controller.VisibilityController.AllPoints.SelectPoint(id, true);
            }
            else if (ScreenInput.GetCtrl())
            {
                controller.VisibilityController.AllPoints.SelectPoint(id, false);
            }
            else
            {
                controller.VisibilityController.AllPoints.SelectPoints(new[] {id});
            }
        }

        private void KeyPointClickedMasking(ARModelEditor model)
        {
            if (ScreenInput.GetShift())
            {
                controller.ModelsController.SelectModel(model, true);
            }
            else if (ScreenInput.GetCtrl())
            {
                controller.ModelsController.SelectModel(model, false);
            }
            else
            {
                controller.ModelsController.SelectModels(new[] {model.Id});
            }

            // Clicking an animated masking model also makes the selected model the animation
            // controller's active model.
            if (!model.Animation.IsNullOrEmpty())
            {
                controller.AnimationController.SelectedModelToActive();
            }
        }

        private void KeyPointClickedModel(ARModelEditor model)
        {
            if (ScreenInput.GetShift())
            {
                controller.ModelsController.SelectModel(model, true);
            }
            else if (ScreenInput.GetCtrl())
            {
                controller.ModelsController.SelectModel(model, false);
            }
            else
            {
                controller.ModelsController.SelectModels(new[] {model.Id});
            }

            // The override fields follow the new model selection right away.
            UpdateOverrideVisibilityValue();
        }

        /// <summary>
        /// Spans from the start key's position to the end key's position at half height. It returns
        /// null when the end is not to the right of the start, for example for two keys on the same
        /// frame.
        /// </summary>
        private TemplateContainer CreateKeyframeArea(ARAnimationKey keyPointStart, ARAnimationKey keyPointEnd)
        {
            var posX = timelineRuler.LocalPositionFromDistance(controller.SceneController.GetDistance(keyPointStart.Frame), true);
            var posX2 = timelineRuler.LocalPositionFromDistance(controller.SceneController.GetDistance(keyPointEnd.Frame), true);

            var rectangleWidth = posX2 - posX;
            if (rectangleWidth <= 0)
                return null;

            var newKeyframe = KeyAreaAsset.Instantiate();
            newKeyframe.AddToClassList("keyframe");
            newKeyframe.AddToClassList("no-points");
            newKeyframe.style.position = Position.Absolute;
            newKeyframe.style.top = new Length(50, LengthUnit.Percent);
            newKeyframe.style.left = posX;
            newKeyframe.style.width = rectangleWidth;
            return newKeyframe;
        }

        private void OnDragPointVisibility(Guid id, Vector2 pos, BaseCapturingPointerManipulator old)
        {
            // Selects the dragged point when it is not already selected, so the drag always moves
            // at least that point.
            if (!controller.VisibilityController.AllPoints.SelectedPoints.Contains(id))
            {
                controller.VisibilityController.AllPoints.SelectPoints(new[] {id});
            }

            // The pointer position is local to the keyframe and is mapped through world space into
            // timeline coordinates before tracking is handed over.
            var localPos = timelineView.WorldToLocal(DraggedKeyframe(keyframes, tempKeyframes, id, old).LocalToWorld(pos));
            timelineViewManipulator.StealDragTracking(localPos, old);
        }

        private void OnDragPointMasking(Guid id, Vector2 pos, BaseCapturingPointerManipulator old)
        {
            if (!controller.ModelsController.SelectedModelIds.Contains(id))
            {
                controller.ModelsController.SelectModels(new[] {id});
            }

            var localPos = timelineView.WorldToLocal(keyframes[id].LocalToWorld(pos));
            timelineViewManipulator.StealDragTracking(localPos, old);
        }

        private void OnStartDragAnimation(Guid id, Vector2 pos, BaseCapturingPointerManipulator old)
        {
            // The animation controller is told which key starts the drag before the timeline takes
            // over tracking.
            controller.AnimationController.OnKeyframeTimelineDragStart(id);

            var localPos = timelineView.WorldToLocal(keyframesAnimation[id].LocalToWorld(pos));

            timelineViewManipulator.StealDragTracking(localPos, old);
        }

        private void OnDragPointModel(Guid id, Vector2 pos, BaseCapturingPointerManipulator old)
        {
            if (!controller.ModelsController.SelectedModelIds.Contains(id))
            {
                controller.ModelsController.SelectModels(new[] {id});
            }

            var localPos = timelineView.WorldToLocal(keyframesModels[id].LocalToWorld(pos));
            timelineViewManipulator.StealDragTracking(localPos, old);
            // The override fields are refreshed because the drag may have changed the selection.
            UpdateOverrideVisibilityValue();
        }

        /// <summary>
        /// Without a point at the cursor, a point is added with the current state as its value.
        /// Otherwise the current point is removed. The selection is then cleared and all keyframes
        /// are rebuilt.
        /// </summary>
        private void ToggleVisibilityKeyFrame(float distance)
        {
            ARVisibilityModel current = controller.VisibilityController.VisibilityPoints.GetCurrentPoint();
            if (current == null)
            {
                controller.VisibilityController.VisibilityPoints.AddPoint(distance, controller.VisibilityController.VisibilityPoints.GetCurrentState());
            }
            else
            {
                controller.VisibilityController.VisibilityPoints.RemovePoint(current);
            }

            controller.VisibilityController.AllPoints.SelectPoints();
            UpdateKeyframes();
        }

        protected override void GlobalKeyHandling()
        {
            base.GlobalKeyHandling();

            var shortcutController = ShortcutController.Instance;

            // Playback and undo shortcuts work in every mode. Forward and backward jump by 1 when
            // precise and by 10 otherwise.
            shortcutController.CheckInput(ShortcutActionType.VideoPlayToggle, () => controller.ScenePositionController.TogglePlay());
            shortcutController.CheckInput(ShortcutActionType.VideoForward, precise => controller.ScenePositionController.JumpDistance(precise ? 1 : 10));
            shortcutController.CheckInput(ShortcutActionType.VideoBackward, precise => controller.ScenePositionController.JumpDistance(precise ? -1 : -10));

            shortcutController.CheckInput(ShortcutActionType.HistoryUndo, controller.Undo);
            shortcutController.CheckInput(ShortcutActionType.HistoryRedo, controller.Redo);

            switch (controller.Mode)
            {
                case VisibilityScreenController.TabMode.Visibility:

                    // The else-if chain runs at most one key action per frame. Ctrl+X copies
                    // before removing, so the clipboard still gets the points.
                    if (ScreenInput.GetKeyDown(KeyCode.Delete) || ScreenInput.GetKeyDown(KeyCode.Backspace))
                    {
                        controller.VisibilityController.AllPoints.RemoveSelectedPoints();
                    }
                    else if (ScreenInput.GetKeyDown(KeyCode.Escape))
                    {
                        controller.VisibilityController.AllPoints.SelectPoints();
                    }
                    else if (ScreenInput.GetCtrlKeyDown(KeyCode.C))
                    {
                        controller.VisibilityController.AllPoints.CopySelectionToClipboard();
                    }
                    else if (ScreenInput.GetCtrlKeyDown(KeyCode.V))
                    {
                        controller.VisibilityController.AllPoints.PasteFromClipboard(controller.TimelineCursorDistance);
                    }
                    else if (ScreenInput.GetCtrlKeyDown(KeyCode.X))
                    {
                        controller.VisibilityController.AllPoints.CopySelectionToClipboard();
                        controller.VisibilityController.AllPoints.RemoveSelectedPoints();
                    }

                    break;

                case VisibilityScreenController.TabMode.ObjectOverride:
                    // ObjectOverride only allows removing and deselecting models; the move,
                    // rotate, scale and clipboard shortcuts are limited to Masking and Animation.
                    shortcutController.CheckInput(ShortcutActionType.ModelToolsRemove, controller.ModelsController.RemoveSelectedModels);
                    shortcutController.CheckInput(ShortcutActionType.ModelDeselect, controller.ModelsController.CloseSelection);

                    break;

                case VisibilityScreenController.TabMode.Masking:

                    shortcutController.CheckInput(ShortcutActionType.ModelToolsMove, () => floatControl.SetTool(Tool.Move));
                    shortcutController.CheckInput(ShortcutActionType.ModelToolsRotate, () => floatControl.SetTool(Tool.Rotate));
                    shortcutController.CheckInput(ShortcutActionType.ModelToolsScale, () => floatControl.SetTool(Tool.Scale));

                    shortcutController.CheckInput(ShortcutActionType.ModelToolsClone, controller.ModelsController.CloneSelectedModels);
                    shortcutController.CheckInput(ShortcutActionType.ModelToolsAlign, controller.ModelsController.AlignSelectedModels);
                    shortcutController.CheckInput(ShortcutActionType.ModelToolsRemove, controller.ModelsController.RemoveSelectedModels);
                    shortcutController.CheckInput(ShortcutActionType.ModelDeselect, controller.DeselectAllMasking);

                    shortcutController.CheckInput(ShortcutActionType.ModelCopyToClipboard, controller.ModelsController.CopySelectionToClipboard);
                    shortcutController.CheckInput(ShortcutActionType.ModelPasteFromClipboard, controller.PasteFromClipboardMasking);
                    shortcutController.CheckInput(ShortcutActionType.ModelCutToClipboard, controller.CutToClipboardMasking);
                    break;

                case VisibilityScreenController.TabMode.Animation:
                    shortcutController.CheckInput(ShortcutActionType.ModelToolsMove, () => floatControl.SetTool(Tool.Move));
                    shortcutController.CheckInput(ShortcutActionType.ModelToolsRotate, () => floatControl.SetTool(Tool.Rotate));
                    shortcutController.CheckInput(ShortcutActionType.ModelToolsScale, () => floatControl.SetTool(Tool.Scale));
                    shortcutController.CheckInput(ShortcutActionType.DeleteObjectOrKeypoint, controller.AnimationController.RemoveSelectedKeyframes);
                    break;
            }
        }

        protected override void JumpToPreviousKeyframe()
        {
            switch (controller.Mode)
            {
                case VisibilityScreenController.TabMode.Visibility:
                    controller.VisibilityController.AllPoints.JumpToPoint(controller.VisibilityController.AllPoints.GetPreviousPoint());
                    break;
                case VisibilityScreenController.TabMode.Masking:
                    // Picks the last model in GetModelsMask order whose frame is before the target
                    // frame, and does nothing when there is none.
                    var model = controller.GetModelsMask().ToList().LastOrDefault(k => k.Frame < controller.SceneController.TargetFrame);
                    if (model != null)
                        JumpToModel(model.Id);
                    break;
                case VisibilityScreenController.TabMode.ObjectOverride:
                    // With no previous model Guid.Empty is passed, and JumpToModel returns early
                    // when GetModel gives no model for it.
                    JumpToModel(controller.ModelsController.GetPreviousModel()?.Id ?? Guid.Empty);
                    break;

                case VisibilityScreenController.TabMode.Animation:
                    var key = controller.AnimationController.GetPreviousKey();
                    if (key != null)
                        JumpToModel(key.Value);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        protected override void JumpToNextKeyframe()
        {
            switch (controller.Mode)
            {
                case VisibilityScreenController.TabMode.Visibility:
                    controller.VisibilityController.AllPoints.JumpToPoint(controller.VisibilityController.AllPoints.GetNextPoint());
                    break;
                case VisibilityScreenController.TabMode.Masking:
                    // Picks the first model in GetModelsMask order whose frame is after the target
                    // frame.
                    var model = controller.GetModelsMask().ToList().FirstOrDefault(k => k.Frame > controller.SceneController.TargetFrame);
                    if (model != null)
                        JumpToModel(model.Id);
                    break;
                case VisibilityScreenController.TabMode.ObjectOverride:
                    JumpToModel(controller.ModelsController.GetNextModel()?.Id ?? Guid.Empty);
                    break;

                case VisibilityScreenController.TabMode.Animation:
                    var key = controller.AnimationController.GetNextKey();
                    if (key != null)
                        JumpToModel(key.Value);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        protected override void ToggleKeyframe()
        {
            switch (controller.Mode)
            {
                case VisibilityScreenController.TabMode.Visibility:
                    // In Visibility mode this removes the points at the cursor distance and adds
                    // none.
                    controller.VisibilityController.AllPoints.RemovePointsAt(controller.TimelineCursorDistance);
                    break;
                case VisibilityScreenController.TabMode.Masking:
                    break;
                case VisibilityScreenController.TabMode.ObjectOverride:
                    break;
                case VisibilityScreenController.TabMode.Animation:
                    // In Animation mode a key on the current frame is removed, and otherwise a key
                    // is added from the model's state at the current frame.
                    if (controller.AnimationController.CurrentFrameKey != null)
                    {
                        controller.AnimationController.RemoveCurrentKey();
                    }
                    else
                    {
                        controller.AnimationController.AddKeyFromModelOnCurrentFrame();
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        protected override void UpdateTimelineAreas()
        {
            base.UpdateTimelineAreas();
            UpdateWrongVisibilityAreas();
        }

        /// <summary>
        /// Redraws the wrong-visibility spans after each base area update. Each entry's x and y are
        /// start and end frames, and a span is drawn when either end lies within the visible ruler
        /// range.
        /// </summary>
        private void UpdateWrongVisibilityAreas()
        {
            RemoveAllWrongVisibilityAreas();
            var visibilities = controller?.ProjectController.WrongVisibilities;
            if (visibilities.IsNullOrEmpty())
                return;

            foreach (var wrongVisibilityFrames in visibilities)
            {
                var startDistance = controller.SceneController.GetDistance(wrongVisibilityFrames.x);
                var endDistance = controller.SceneController.GetDistance(wrongVisibilityFrames.y);
                var startVisible = timelineRuler.IsDistanceVisible(startDistance);
                var endVisible = timelineRuler.IsDistanceVisible(endDistance);
                if (startVisible || endVisible)
                {
                    var ve = CreateWrongVisibilityArea(startDistance, endDistance, startVisible, endVisible);
                    if (ve != null)
                        timelineView.Add(ve);
                }
            }
        }

        /// <summary>
        /// Returns null when no timeline cut asset is assigned. Each side class records whether
        /// that end is on screen. The width is at least one pixel, so very short spans stay
        /// visible.
        /// </summary>
        private VisualElement CreateWrongVisibilityArea(float startDistance, float endDistance, bool startVisible, bool endVisible)
        {
            if (timelineCutAsset == null)
                return null;

            var area = timelineCutAsset.CloneTree();
            area.AddToClassList("cut");
            area.AddToClassList("no-icon");
            area.SetClass("left-side-visible", startVisible);
            area.SetClass("right-side-visible", endVisible);

            var left = timelineRuler.LocalPositionFromDistance(startDistance, true);
            var right = timelineRuler.LocalPositionFromDistance(endDistance, true);

            // Ignoring picking lets clicks pass through the span to the timeline and keyframes
            // below.
            area.pickingMode = PickingMode.Ignore;
            area.style.position = Position.Absolute;
            area.style.top = 0;
            area.style.bottom = 0;
            area.style.left = left;
            area.style.width = Mathf.Max(1, right - left);
            return area;
        }

        private void RemoveAllWrongVisibilityAreas()
        {
            // Removes every timeline child with the cut class, which is how
            // UpdateWrongVisibilityAreas clears the previous spans.
            var ve = timelineView.Query(className: "cut");
            ve.ForEach(x => x.RemoveFromHierarchy());
        }

        /// <summary>
        /// A right-click on the video clears the gallery selection; the second argument is true
        /// only when a gallery model was selected.
        /// </summary>
        public override ArManipulator AttachARManipulator(IArControl control)
        {
            var manipulator = new ArManipulator(control);
            manipulator.OnDown += (_, button) =>
            {
                if (button == MouseButton.RightMouse)
                {
                    controller.ToggleSelectedGalleryObject(null, controller.SelectedGalleryModel != null);
                }
            };
            videoTexture.AddManipulator(manipulator);
            return manipulator;
        }

        /// <summary>
        /// Sets both toggles without firing their callbacks, so neither ShowDepthModels nor
        /// override visibility is changed by this call.
        /// </summary>
        public void SetShowMaskModelToggle(bool show)
        {
            depthMaskToggle.SetValueWithoutNotify(show);
            showObjectsToggle.SetValueWithoutNotify(show);
        }

        public void EnableMaskModelToggle(bool enable)
        {
            depthMaskToggle.SetEnabled(enable);
        }

        public void ShowReplaceGalleryModels(bool value)
        {
            // Stored so items created by a later LoadGalleryModels get the same replacement state.
            replacementActive = value;
            galleryModels.ForEach(x => x.Replacement = value);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // The show-objects toggle is cleared silently on enable, and the floating controller
            // is hidden only in ObjectOverride mode.
            showObjectsToggle.SetValueWithoutNotify(false);
            controller.ModelsController.HideFloatingController = controller.Mode == VisibilityScreenController.TabMode.ObjectOverride;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Turns override visibility off and shows the floating controller again. It then
            // deselects all masking models and disposes the floating control.
            OnShowObjectsClick(false);
            if (controller != null && controller.ModelsController != null)
            {
                controller.ModelsController.HideFloatingController = false;
            }

            if (controller.ModelsController == null)
                return;

            controller.DeselectAllMasking();
            floatControl.Dispose();
        }
    }
}
