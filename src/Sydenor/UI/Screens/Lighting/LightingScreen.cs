
/*
 * Drives the lighting step of the route editor by wiring the toolbox's sliders, number fields,
 * direction widget and keyframe controls to the intensity, shading and direction tracks held by
 * the controller's LightingController, and by drawing their keyframes on the timeline. Each value
 * edit reads the current state at the timeline cursor and overwrites one value. It then adds a
 * point at the cursor or changes the point already there. UpdateKeyframes and UpdateToolbox pull
 * the view back from the model and set values without notify, so those values do not feed back
 * into the edit handlers. The shadingIsActive flag decides which of the two toolbox panels is
 * filled and what the C key toggles, and a date-and-time box computes sun azimuth and elevation
 * and writes them through the direction fields.
 */
namespace Sydenor.UI.Screens.Lighting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Elements;
    using Elements.Utils;
    using Backend.AR.Object;
    using Backend.AR;
    using Common;
    using global::SydenorLib.Utils;
    using UnityEngine;
    using UnityEngine.UIElements;
    using BaseCapturingPointerManipulator = Elements.Utils.BaseCapturingPointerManipulator;
    using Sydenor.UI.Shortcuts;

    /// <summary>
    /// Initialize must run before LoadViews, because LoadViews reads controller.LightingController
    /// right away when it binds OnStolenDragEnd and starts the reload.
    /// </summary>
    public class LightingScreen : EditRouteScreenBase
    {
        /// <summary>
        /// Same instance as baseController, kept with its concrete type so this class can reach
        /// LightingController, the sun calculation and the video GPS time.
        /// </summary>
        private LightingScreenController controller = default;

        /// <summary>
        /// Template instantiated by CreateKeyframeArea for each shaded span on the timeline; single
        /// keyframes use the base keyframeAsset instead.
        /// </summary>
        [SerializeField]
        protected VisualTreeAsset KeyAreaAsset;

        /// <summary>
        /// True while the shadows panel is shown; it selects which panel UpdateToolbox fills and
        /// whether the C key toggles a shading or an intensity keyframe.
        /// </summary>
        private bool shadingIsActive = false;
        private VisualElement mainLightParent = default;
        private VisualElement shadeParent = default;
        private VisualElement shadowOverlayLock = default;
        private Button switchShades = default;
        private Button switchLights = default;
        private KeyframeControl intensityKeyframeControl = default;
        private KeyframeControl shadingKeyframeControl = default;
        private FloatField intensityField = default;
        private Slider intensitySlider = default;
        private FloatField shadowsField = default;
        private Slider shadowsSlider = default;
        private FloatField temperatureField = default;
        private Slider temperatureSlider = default;
        private FloatField ambientField = default;
        private Slider ambientSlider = default;
        private KeyframeControl directionKeyframeControl = default;
        private LightDirectionCircleWidget directionWidget = default;
        private FloatField heightField = default;
        private FloatField azimuthField = default;
        /// <summary>
        /// Maps a point id to its timeline element for intensity, shading and direction points;
        /// offscreen points are stored with a null element, so every lookup here has to skip nulls.
        /// </summary>
        private readonly Dictionary<Guid, VisualElement> keyframes = new();
        /// <summary>
        /// Elements for the tuples in AllPoints.TempPoints, keyed by the point's id and null when
        /// offscreen.
        /// </summary>
        private readonly Dictionary<Guid, VisualElement> tempKeyframes = new();
        /// <summary>
        /// Elements for the scene's split points; only visible ones are ever added.
        /// </summary>
        private readonly Dictionary<Guid, VisualElement> splitKeyframes = new();
        /// <summary>
        /// Span elements for shading points whose InShadow is true, keyed by the starting point's
        /// id; null when no span is drawn.
        /// </summary>
        private readonly Dictionary<Guid, VisualElement> keyframeAreas = new();
        private VisualElement timelineSelectionRect = default;
        /// <summary>
        /// Holds the InShadow value that the next press of the in-shadow button writes.
        /// UpdateToolbox flips it whenever it equals the shade state it sees at the cursor, so it
        /// settles on the inverse of that state.
        /// </summary>
        private bool startShadowModeActive = true;
        private Button inShadow;
        private FloatField intensityFieldShadow = default;
        private Slider intensitySliderShadow = default;
        private FloatField shadowsFieldShadow = default;
        private Slider shadowsSliderShadow = default;
        private FloatField temperatureFieldShadow = default;
        private Slider temperatureSliderShadow = default;
        private FloatField ambientFieldShadow = default;
        private Slider ambientSliderShadow = default;
        /// <summary>
        /// Handles clicks, rectangle selection and drags on the empty timeline; keyframe drags are
        /// handed over to it through StealDragTracking in OnDragPoint.
        /// </summary>
        private TimelineViewManipulator timelineViewManipulator = default;
        private VisualElement toolbox = default;
        private TextField dayMonthField = default;
        private TextField hourMinuteField = default;
        private Button sunCalculateButton = default;

        public override ScreenStep CurrentStep => ScreenStep.Lighting;

        /// <summary>
        /// Assigns one controller to both the base field and the typed field, so base-class code
        /// and this class act on the same state.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            baseController = controller = new LightingScreenController(this);
        }

        /// <summary>
        /// Queries the toolbox elements, sets the slider ranges and hooks every edit handler, then
        /// opens the main-light panel and starts the reload behind the loading overlay.
        /// </summary>
        protected override void LoadViews()
        {
            base.LoadViews();
            toolbox = root.Q("ToolBox");
            intensityKeyframeControl = new KeyframeControl(toolbox.Q("IntensityKeyframeControl"));
            intensityField = toolbox.Q<FloatField>("IntensityField");
            intensitySlider = toolbox.Q<Slider>("IntensitySlider");
            shadowsField = toolbox.Q<FloatField>("ShadowField");
            shadowsSlider = toolbox.Q<Slider>("ShadowSlider");
            temperatureField = toolbox.Q<FloatField>("TemperatureField");
            temperatureSlider = toolbox.Q<Slider>("TemperatureSlider");
            ambientField = toolbox.Q<FloatField>("AmbientField");
            ambientSlider = toolbox.Q<Slider>("AmbientSlider");
            directionKeyframeControl = new KeyframeControl(toolbox.Q("DirectionKeyframeControl"));
            heightField = toolbox.Q<FloatField>("HeightField");
            azimuthField = toolbox.Q<FloatField>("AzimuthField");
            switchShades = toolbox.Q<Button>("ShadowsButton");
            switchLights = toolbox.Q<Button>("MainLightButton");
            mainLightParent = toolbox.Q("MainLight");
            shadeParent = toolbox.Q("ShadowsLight");
            inShadow = toolbox.Q<Button>("InShadowButton");
            shadowOverlayLock = toolbox.Q("ShadowOverlayLock");

            intensityFieldShadow = toolbox.Q<FloatField>("IntensityShadeField");
            intensitySliderShadow = toolbox.Q<Slider>("IntensityShadeSlider");
            shadowsFieldShadow = toolbox.Q<FloatField>("ShadowShadeField");
            shadowsSliderShadow = toolbox.Q<Slider>("ShadowShadeSlider");
            temperatureFieldShadow = toolbox.Q<FloatField>("TemperatureShadeField");
            temperatureSliderShadow = toolbox.Q<Slider>("TemperatureShadeSlider");
            ambientFieldShadow = toolbox.Q<FloatField>("AmbientShadeField");
            ambientSliderShadow = toolbox.Q<Slider>("AmbientShadeSlider");

            switchShades.clicked += SwitchToShadowsSettings;
            switchLights.clicked += SwitchToLightsSettings;
            // The widget wraps the LightMap element and reports user edits through
            // OnLightDirectionChanged, which is hooked below.
            directionWidget = new LightDirectionCircleWidget(toolbox.Q("LightMap"));
            timelineSelectionRect = root.Q(className: "selection-rect");

            // Sliders show stored values times 100; intensity goes up to 150, so stored intensity
            // spans 0 to 1.5 while shadow, ambient and temperature span 0 to 1.
            intensitySlider.lowValue = 0f;
            intensitySlider.highValue = 150.0f;

            intensitySlider.RegisterValueChangedCallback(OnIntensityValueChanged);

            shadowsSlider.lowValue = 0f;
            shadowsSlider.highValue = 100f;
            shadowsSlider.RegisterValueChangedCallback(OnShadowValueChanged);
            ambientSlider.lowValue = 0f;
            ambientSlider.highValue = 100f;
            ambientSlider.RegisterValueChangedCallback(OnAmbientValueChanged);

            temperatureSlider.lowValue = 0f;
            temperatureSlider.highValue = 100f;
            temperatureSlider.RegisterValueChangedCallback(OnTemperatureValueChanged);
            // Toggle acts at the timeline cursor, while previous and next look up a point in the
            // intensity track only and move there through AllPoints.
            intensityKeyframeControl.ToggleCurrent += () => ToggleIntensityKeyframe(controller.TimelineCursorDistance);

            intensityKeyframeControl.GoToPrevious += () => controller.LightingController.AllPoints.JumpToPoint(controller.LightingController.IntensityPoints.GetPreviousPoint());

            intensityKeyframeControl.GoToNext += () => controller.LightingController.AllPoints.JumpToPoint(controller.LightingController.IntensityPoints.GetNextPoint());

            intensityField.RegisterValueChangedCallback(OnIntensityValueChanged);
            shadowsField.RegisterValueChangedCallback(OnShadowValueChanged);
            // The temperature field takes Kelvin, but its slider takes the relative value times
            // 100, so each needs its own handler.
            temperatureField.RegisterValueChangedCallback(OnTemperatureValueChangedKelvin);
            ambientField.RegisterValueChangedCallback(OnAmbientValueChanged);
            directionKeyframeControl.ToggleCurrent += () => ToggleDirectionKeyframe(controller.TimelineCursorDistance);

            directionKeyframeControl.GoToPrevious += () => controller.LightingController.AllPoints.JumpToPoint(controller.LightingController.DirectionPoints.GetPreviousPoint());

            directionKeyframeControl.GoToNext += () => controller.LightingController.AllPoints.JumpToPoint(controller.LightingController.DirectionPoints.GetNextPoint());

            // The widget reads these azimuths through delegates each time it calls them, so it
            // sees the controller's values at that moment rather than copies made here.
            directionWidget.NorthAzimuth = () => controller.LightingController.NorthAzimuth;
            directionWidget.RouteCameraAzimuth = () => controller.LightingController.RouteCameraAzimuth;
            directionWidget.GpsDirection = () => controller.LightingController.GpsTrajectoryAzimuth;
            directionWidget.UnityDirection = () => controller.LightingController.UnityTrajectoryAzimuth;
            directionWidget.OnLightDirectionChanged += OnDirectionChange;
            heightField.RegisterValueChangedCallback(OnHeightChange);
            azimuthField.RegisterValueChangedCallback(OnAzimuthChange);

            // The shading control works like the others, but its toggle goes through
            // ToggleShadeKeyframe, which also decides the new point's InShadow.
            shadingKeyframeControl = new KeyframeControl(toolbox.Q("ShadingKeyframeControl"));
            shadingKeyframeControl.ToggleCurrent += () => ToggleShadeKeyframe(controller.TimelineCursorDistance);
            shadingKeyframeControl.GoToPrevious += () => controller.LightingController.AllPoints.JumpToPoint(controller.LightingController.ShadingPoints.GetPreviousPoint());
            shadingKeyframeControl.GoToNext += () => controller.LightingController.AllPoints.JumpToPoint(controller.LightingController.ShadingPoints.GetNextPoint());
            // Shadow-panel sliders use the same ranges and the same divide-by-100 storage as the
            // main-light sliders.
            intensitySliderShadow.lowValue = 0f;
            intensitySliderShadow.highValue = 150.0f;
            intensitySliderShadow.RegisterValueChangedCallback(OnIntensityValueChangedShadow);
            shadowsSliderShadow.lowValue = 0f;
            shadowsSliderShadow.highValue = 100f;
            shadowsSliderShadow.RegisterValueChangedCallback(OnShadowValueChangedShadow);
            ambientSliderShadow.lowValue = 0f;
            ambientSliderShadow.highValue = 100f;
            ambientSliderShadow.RegisterValueChangedCallback(OnAmbientValueChangedShadow);
            temperatureSliderShadow.lowValue = 0f;
            temperatureSliderShadow.highValue = 100f;
            temperatureSliderShadow.RegisterValueChangedCallback(OnTemperatureValueChangedShadow);
            // The in-shadow button starts or ends a shade at the cursor instead of editing a
            // numeric value.
            inShadow.clicked += OnShadowEntryValueChangedShadow;
            intensityFieldShadow.RegisterValueChangedCallback(OnIntensityValueChangedShadow);
            shadowsFieldShadow.RegisterValueChangedCallback(OnShadowValueChangedShadow);
            temperatureFieldShadow.RegisterValueChangedCallback(OnTemperatureValueChangedKelvinShadow);
            ambientFieldShadow.RegisterValueChangedCallback(OnAmbientValueChangedShadow);

            // Position picking lets the empty timeline area receive pointer events for the
            // manipulator.
            timelineView.pickingMode = PickingMode.Position;
            // A click goes to OnTimelineClick and a drag on empty space becomes a rectangle
            // selection. A drag handed over from a keyframe is turned into a clamped route
            // distance for AllPoints.OnPointDrag.
            timelineViewManipulator = new TimelineViewManipulator
            {
                OnClick = _ => OnTimelineClick(),
                OnRectSelection = (start, end, _) => OnRectSelectionDrag(start, end),
                OnRectSelectionEnd = OnRectSelectionEnd,
                OnStolenDrag = pos =>
                {
                    controller.LightingController.AllPoints.OnPointDrag(timelineRuler.DistanceFromLocalPosition(pos.x, clamp: true));
                },
                OnStolenDragEnd = controller.LightingController.AllPoints.OnPointDragEnd
            };
            // Ending any drag also hides the selection rectangle.
            timelineViewManipulator.OnDragEnd += (_) => OnRectSelectionEnd();
            timelineView.AddManipulator(timelineViewManipulator);

            // Starts on the main-light panel; this also tells the controller that shadow mode is
            // off and fills the toolbox.
            SwitchToLightsSettings();
            // Hides the selection rectangle until the first drag.
            OnRectSelectionEnd();

            // The overlay goes up before the reload starts, and UpdateProgress receives the
            // reload's progress.
            ShowFullScreenLoading();
            controller.OnScreenReloaded(UpdateProgress);
            // Changes to the shadow area in the model refresh the toolbox.
            controller.LightingController.ShadowAreaChanged += UpdateToolbox;

            InitAutoSet();
        }

        /// <summary>
        /// Refreshes the direction widget's debug view only when AdminView is present.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            if (AdminView == null)
                return;

            directionWidget.UpdateDebugView();
        }

        /// <summary>
        /// Every cursor move resets the date fields, so typed values are replaced by the default
        /// for the new position.
        /// </summary>
        public override void CurrentDistanceChanged(float distance, bool playMode)
        {
            base.CurrentDistanceChanged(distance, playMode);

            SetDateToDefault();
        }

        /// <summary>
        /// Sets up the sun date box: two masked text fields, focus-out checks that enable the
        /// Calculate button, and Enter to calculate. Default values are filled in before the input
        /// filters attach.
        /// </summary>
        private void InitAutoSet()
        {
            dayMonthField = toolbox.Q<TextField>("DayMonth");
            hourMinuteField = toolbox.Q<TextField>("HourMinute");
            sunCalculateButton = toolbox.Q<Button>("Calculate");
            dayMonthField.textEdition.hidePlaceholderOnFocus = hourMinuteField.textEdition.hidePlaceholderOnFocus = true;
            dayMonthField.RegisterCallback<FocusOutEvent>(OnDateFocusOutEvent);
            hourMinuteField.RegisterCallback<FocusOutEvent>(OnDateFocusOutEvent);
            sunCalculateButton.clicked += OnSunCalculateClicked;

            SetDateToDefault();

            SunDateTimeInputFilter.Attach(dayMonthField, SunDateTimeInputFilter.Mask.MonthDay);
            SunDateTimeInputFilter.Attach(hourMinuteField, SunDateTimeInputFilter.Mask.HourMinute);
            dayMonthField.RegisterCallback<FocusOutEvent>(SunDateOnFocusOutEvent);
            hourMinuteField.RegisterCallback<FocusOutEvent>(SunDateOnFocusOutEvent);

            // TrickleDown registration lets this handler see Enter before the text field itself
            // handles the key.
            dayMonthField.RegisterCallback<KeyDownEvent>(OnSunKeyDownEvent, TrickleDown.TrickleDown);
            hourMinuteField.RegisterCallback<KeyDownEvent>(OnSunKeyDownEvent, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Enter or keypad Enter runs the calculation only when both fields hold text; other keys
        /// pass through untouched.
        /// </summary>
        private void OnSunKeyDownEvent(KeyDownEvent evt)
        {
            switch (evt.keyCode)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    if (false == string.IsNullOrEmpty(dayMonthField.value) && false == string.IsNullOrEmpty(hourMinuteField.value))
                    {
                        OnSunCalculateClicked();
                    }
                    return;
            }
        }
        /// <summary>
        /// Enables Calculate when both fields hold text, without parsing them; OnDateFocusOutEvent,
        /// registered on the same fields, checks that they parse.
        /// </summary>
        private void SunDateOnFocusOutEvent(FocusOutEvent a)
        {
            bool isValid = false == string.IsNullOrEmpty(dayMonthField.value) && false == string.IsNullOrEmpty(hourMinuteField.value);
            sunCalculateButton.SetEnabled(isValid);
        }
        /// <summary>
        /// Prefers the time from the video GPS, formatted as MM-dd and HH:mm, and then enables
        /// Calculate. Without it, only the last local date is kept (empty when there is none), the
        /// time is cleared and Calculate stays disabled until the user types one. Values are set
        /// without notify, so no change handlers fire.
        /// </summary>
        private void SetDateToDefault()
        {
            if (controller.TryGetTimeFromVideoGps(out var timeFromVideoGps))
            {
                dayMonthField.SetValueWithoutNotify(timeFromVideoGps.ToString("MM-dd"));
                hourMinuteField.SetValueWithoutNotify(timeFromVideoGps.ToString("HH:mm"));

                sunCalculateButton.SetEnabled(true);
            }
            else
            {
                dayMonthField.SetValueWithoutNotify(controller.LastLocalDate?.ToString("MM-dd"));
                hourMinuteField.SetValueWithoutNotify(null);

                dayMonthField.textEdition.placeholder = "";
                hourMinuteField.textEdition.placeholder = "";
                dayMonthField.textEdition.placeholder = "MM-DD";
                hourMinuteField.textEdition.placeholder = "HH:MM";
                sunCalculateButton.SetEnabled(false);
            }
        }
        /// <summary>
        /// Enables Calculate only when the two fields parse into a date.
        /// </summary>
        private void OnDateFocusOutEvent(FocusOutEvent evt)
        {
            sunCalculateButton.SetEnabled(GetDateFromInput() != null);
        }
        /// <summary>
        /// Returns null when either field is empty or any part fails to parse. Each text first goes
        /// through ClampToRange for its mask and is then split, and the year is always the current
        /// one. Example: "03-15" and "14:30" give March 15 of this year at 14:30, kind Unspecified.
        /// </summary>
        private DateTime? GetDateFromInput()
        {
            if (string.IsNullOrEmpty(dayMonthField.value) || string.IsNullOrEmpty(hourMinuteField.value))
            {
                return null;
            }

            var dayMonth = SunDateTimeInputFilter.ClampToRange(dayMonthField.value, SunDateTimeInputFilter.Mask.MonthDay).Split("-");
            var hourMinute = SunDateTimeInputFilter.ClampToRange(hourMinuteField.value, SunDateTimeInputFilter.Mask.HourMinute).Split(":");

            if (dayMonth.Length > 1 && hourMinute.Length > 1 &&
                int.TryParse(dayMonth[0], out var month) && int.TryParse(dayMonth[1], out var day) &&
                int.TryParse(hourMinute[0], out var hour) && int.TryParse(hourMinute[1], out var minute))
            {
                return new DateTime(DateTime.Now.Year, month,
                    day, hour, minute, 0, DateTimeKind.Unspecified);
            }
            return null;
        }
        /// <summary>
        /// Elevation is clamped to 0–90 and both values are truncated to whole degrees, so an
        /// azimuth of 123.7 becomes 123.
        /// </summary>
        private void OnSunCalculateClicked()
        {
            var date = GetDateFromInput();
            if (date.HasValue)
            {
                var result = controller.CalculateSun(date.Value);
                float azimuth = result.Item1, elevation = result.Item2;
                elevation = Mathf.Clamp(elevation, 0, 90);

                // These assignments notify. Setting azimuth first runs OnAzimuthChange with the
                // old height, then setting height runs OnHeightChange with both new values, so the
                // direction point ends up holding both.
                azimuthField.value = (int)azimuth;
                heightField.value = (int)elevation;
            }
            else
            {
                // Unparseable input only logs a warning; the direction fields stay as they were.
                Debug.LogWarning("Unable to parse date for sun calculation");
            }
        }

        /// <summary>
        /// A click on the empty timeline calls SelectPoints with no ids unless Shift or Ctrl is
        /// held, so modifier clicks leave the selection as it is.
        /// </summary>
        private void OnTimelineClick()
        {
            if (!ScreenInput.GetShift() && !ScreenInput.GetCtrl())
                controller.LightingController.AllPoints.SelectPoints();
        }

        /// <summary>
        /// Shows the shadow panel, tells the controller that shadow mode is on, and fills the panel
        /// from ShadingPoints.
        /// </summary>
        private void SwitchToShadowsSettings()
        {
            mainLightParent.SetDisplay(false);
            switchLights.RemoveFromClassList("selected");
            shadeParent.SetDisplay(true);
            switchShades.AddToClassList("selected");
            shadingIsActive = true;
            controller.PropagateShadowMode(shadingIsActive);
            UpdateToolbox();
        }

        /// <summary>
        /// Mirror of SwitchToShadowsSettings for the main-light panel, filled from the intensity
        /// and direction tracks.
        /// </summary>
        private void SwitchToLightsSettings()
        {
            mainLightParent.SetDisplay(true);
            switchLights.AddToClassList("selected");
            shadeParent.SetDisplay(false);
            switchShades.RemoveFromClassList("selected");
            shadingIsActive = false;
            controller.PropagateShadowMode(shadingIsActive);
            UpdateToolbox();
        }

        /// <summary>
        /// Builds the rectangle from both corners in either order, clamped to the timeline size.
        /// Example: start (120, 40) and end (30, 10) give left 30, top 10, width 90 and height 30.
        /// </summary>
        private void OnRectSelectionDrag(Vector2 startPos, Vector2 endPos)
        {
            float left = Mathf.Clamp(Mathf.Min(startPos.x, endPos.x), 0, timelineView.resolvedStyle.width);
            float right = Mathf.Clamp(Mathf.Max(startPos.x, endPos.x), 0, timelineView.resolvedStyle.width);
            float top = Mathf.Clamp(Mathf.Min(startPos.y, endPos.y), 0, timelineView.resolvedStyle.height);
            float bottom = Mathf.Clamp(Mathf.Max(startPos.y, endPos.y), 0, timelineView.resolvedStyle.height);
            var rect = new Rect(new Vector2(left, top), new Vector2(right - left, bottom - top));

            // Below 2 pixels on either side the rectangle is hidden and the selection is left
            // unchanged, so a plain click doesn't select.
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

            // The hit test uses each keyframe's resolved left and top; null entries for offscreen
            // points never match, and temp keyframes are not tested.
            var originalSelection = controller.LightingController.AllPoints.SelectedPoints;
            var currentSelection = keyframes
                .Where(x => x.Value != null && rect.Contains(new Vector2(x.Value.resolvedStyle.left, x.Value.resolvedStyle.top)))
                .Select(x => x.Key)
                .ToList();

            // Shift adds the boxed points to the current selection, Ctrl removes them from it, and
            // no modifier selects only the boxed points.
            if (ScreenInput.GetShift())
                currentSelection.AddRange(originalSelection);
            else if (ScreenInput.GetCtrl())
                currentSelection = originalSelection.Except(currentSelection).ToList();

            controller.LightingController.AllPoints.SelectPoints(currentSelection);
        }

        private void OnRectSelectionEnd()
        {
            timelineSelectionRect.SetDisplay(false);
        }

        /// <summary>
        /// Rebuilds every timeline element from scratch. It removes and forgets all elements in the
        /// four dictionaries, then adds split points, intensity points, shading points with their
        /// spans, direction points and temp points, and ends by refreshing tooltips and the
        /// toolbox. Dictionary.Add throws on a repeated key, so ids must be unique across the three
        /// tracks, and likewise among temp points.
        /// </summary>
        public override void UpdateKeyframes()
        {
            keyframes.Values.ForEach(x => x?.RemoveFromHierarchy());
            keyframes.Clear();

            tempKeyframes.Values.ForEach(x => x?.RemoveFromHierarchy());
            tempKeyframes.Clear();

            splitKeyframes.Values.ForEach(x => x?.RemoveFromHierarchy());
            splitKeyframes.Clear();

            keyframeAreas.Values.ForEach(x => x?.RemoveFromHierarchy());
            keyframeAreas.Clear();

            // Offscreen split points are skipped entirely; their distance comes from their frame.
            controller.SceneController.GetSplitPoints().ForEach(x =>
            {
                if (!timelineRuler.IsDistanceVisible(controller.SceneController.GetDistance(x.Frame)))
                    return;
                var clone = CreateSplitKeyframe(x);
                timelineView.Add(clone);
                splitKeyframes.Add(x.Id, clone);
            });

            controller.LightingController.IntensityPoints.GetPoints().ForEach(x =>
            {
                // Offscreen points still get a null entry, so the id stays known to the selection
                // and drag lookups.
                if (!timelineRuler.IsDistanceVisible(x.DistanceOnRoute))
                {
                    keyframes.Add(x.Id, null);
                    return;
                }
                var clone = CreateKeyframe(x);
                timelineView.Add(clone);
                keyframes.Add(x.Id, clone);
            });

            controller.LightingController.ShadingPoints.GetPoints().ForEach(x =>
            {
                if (!timelineRuler.IsDistanceVisible(x.DistanceOnRoute))
                {
                    // A shade start can be offscreen while its span still reaches into view, so
                    // the span is handled before the point itself is skipped.
                    if (x.InShadow.HasValue && x.InShadow.Value)
                    {
                        var endingShadePoint = controller.LightingController.GetEndingToTheShadingPoint(x);

                        // With no ending point the span runs to the far right; a start that is
                        // offscreen but not to the left lies off to the right, so there is nothing
                        // to draw.
                        bool keyframe1VisibilityCheck = endingShadePoint == null && false == timelineRuler.IsLeftOffscreen(x.DistanceOnRoute);
                        bool keyframe2VisibilityCheck = endingShadePoint != null && timelineRuler.IsDistanceVisible(endingShadePoint.DistanceOnRoute) && (false == timelineRuler.IsLeftOffscreen(x.DistanceOnRoute) && timelineRuler.IsLeftOffscreen(endingShadePoint.DistanceOnRoute));


                        // When a check holds, a null span is stored; otherwise CreateKeyframeArea
                        // draws the span, and it may still return null when the width is empty.
                        if (keyframe1VisibilityCheck || keyframe2VisibilityCheck)
                        {
                            keyframeAreas.Add(x.Id, null);
                        }
                        else
                        {
                            var clone = CreateKeyframeArea(x, endingShadePoint);
                            if (clone != null) timelineView.Add(clone);
                            keyframeAreas.Add(x.Id, clone);
                        }
                    }
                    keyframes.Add(x.Id, null);
                    return;
                }

                // The span is added before the keyframe, so the keyframe draws on top of it.
                if (x.InShadow.HasValue && x.InShadow.Value)
                {
                    var endingShadePoint = controller.LightingController.GetEndingToTheShadingPoint(x);
                    var cloneArea = CreateKeyframeArea(x, endingShadePoint);
                    if (cloneArea != null) timelineView.Add(cloneArea);
                    keyframeAreas.Add(x.Id, cloneArea);
                }
                var clone2 = CreateKeyframe(x);
                timelineView.Add(clone2);
                keyframes.Add(x.Id, clone2);
            });

            controller.LightingController.DirectionPoints.GetPoints().ForEach(x =>
            {
                if (!timelineRuler.IsDistanceVisible(x.DistanceOnRoute))
                {
                    keyframes.Add(x.Id, null);
                    return;
                }
                var clone = CreateKeyframe(x);
                timelineView.Add(clone);
                keyframes.Add(x.Id, clone);
            });

            // Temp points arrive as tuples; only the point is used, and its distance is read
            // through IHaveCachedDistance.
            controller.LightingController.AllPoints.TempPoints.ForEach(x =>
            {
                var (point, _) = x;
                if (!timelineRuler.IsDistanceVisible((point as IHaveCachedDistance).DistanceOnRoute))
                {
                    tempKeyframes.Add(point.Id, null);
                    return;
                }
                var clone = CreateKeyframe(point, true);
                timelineView.Add(clone);
                tempKeyframes.Add(point.Id, clone);
            });

            // Tooltips are set up once all elements have been added to the timeline.
            UIScreen.TooltipCreation(timelineView);
            UpdateToolbox();
        }

        /// <summary>
        /// Marks each keyframe control active when its track has a point at the cursor; the global
        /// control counts intensity and direction but not shading. It then fills only the visible
        /// panel from the current state, multiplying stored 0–1 values by 100 and showing
        /// temperature in Kelvin in the field. Example: intensity 0.75 shows as 75.
        /// </summary>
        protected override void UpdateToolbox()
        {
            var intensity = controller.LightingController.IntensityPoints.GetCurrentPoint();
            intensityKeyframeControl.SetCurrentPositionActive(intensity != null);
            var direction = controller.LightingController.DirectionPoints.GetCurrentPoint();
            directionKeyframeControl.SetCurrentPositionActive(direction != null);
            var shading = controller.LightingController.ShadingPoints.GetCurrentPoint();
            shadingKeyframeControl.SetCurrentPositionActive(shading != null);
            globalKeyframeControl.SetCurrentPositionActive(intensity != null || direction != null);
            if (shadingIsActive)
            {
                var shadingValues = controller.LightingController.ShadingPoints.GetCurrentState();
                
                intensitySliderShadow.SetValueWithoutNotify(shadingValues.Intensity * 100);
                intensityFieldShadow.SetValueWithoutNotify(shadingValues.Intensity * 100);
                shadowsSliderShadow.SetValueWithoutNotify(shadingValues.ShadowStrength * 100);
                shadowsFieldShadow.SetValueWithoutNotify(shadingValues.ShadowStrength * 100);
                
                temperatureSliderShadow.SetValueWithoutNotify(shadingValues.Temperature * 100);
                temperatureFieldShadow.SetValueWithoutNotify(ARLightingController.TemperatureRelativeToKelvin(shadingValues.Temperature));
                
                ambientFieldShadow.SetValueWithoutNotify(shadingValues.Ambient * 100);
                ambientSliderShadow.SetValueWithoutNotify(shadingValues.Ambient * 100);
                // The label is set from the flag before the flag flips. With InShadow known, the
                // flag flips when it equals (a shading point at the cursor, or InShadow); with
                // InShadow unknown, a false flag flips to true. Example: InShadow true, no point
                // at the cursor and flag true, so the label is set, the flag becomes false, and
                // the next press writes false.
                if ((shadingValues.InShadow.HasValue && startShadowModeActive == (shading != null || shadingValues.InShadow.Value))
                    || (!shadingValues.InShadow.HasValue && startShadowModeActive == false))
                {
                    UpdateShadowButtonText();
                    startShadowModeActive = !startShadowModeActive;
                }
            }
            else
            {
                var intensityValues = controller.LightingController.IntensityPoints.GetCurrentState();
                var (height, azimuth) = controller.LightingController.DirectionPoints.GetCurrentState();
                intensitySlider.SetValueWithoutNotify(intensityValues.Intensity * 100);
                intensityField.SetValueWithoutNotify(intensityValues.Intensity * 100);
                shadowsSlider.SetValueWithoutNotify(intensityValues.ShadowStrength * 100);
                shadowsField.SetValueWithoutNotify(intensityValues.ShadowStrength * 100);
                temperatureSlider.SetValueWithoutNotify(intensityValues.Temperature * 100);
                temperatureField.SetValueWithoutNotify(ARLightingController.TemperatureRelativeToKelvin(intensityValues.Temperature));
                ambientField.SetValueWithoutNotify(intensityValues.Ambient * 100);
                ambientSlider.SetValueWithoutNotify(intensityValues.Ambient * 100);
                heightField.SetValueWithoutNotify(height);
                azimuthField.SetValueWithoutNotify(azimuth);
                directionWidget.SetValuesWithoutNotify(height, azimuth);
            }
        }

        /// <summary>
        /// The slider and the field share this handler. It replaces intensity in the current state
        /// with the UI value divided by 100, then adds a point at the cursor or changes the point
        /// there, keeping its frame. Example: slider 120 stores 1.2.
        /// </summary>
        private void OnIntensityValueChanged(ChangeEvent<float> e)
        {
            var newValue = controller.LightingController.IntensityPoints.GetCurrentState();
            newValue.Intensity = e.newValue / 100;
            var point = controller.LightingController.IntensityPoints.GetCurrentPoint();
            if (point == null)
            {
                controller.LightingController.IntensityPoints.AddPoint(controller.TimelineCursorDistance, newValue);
            }
            else
            {
                controller.LightingController.IntensityPoints.ChangePoint(point.Id, point.Frame, newValue);
            }
        }

        /// <summary>
        /// Picks the label from the flag and shows the overlay lock only while the flag is false.
        /// </summary>
        private void UpdateShadowButtonText()
        {
            if (startShadowModeActive)
            {
                inShadow.text = I18n.Ugc.Get("lightingScreenShadeEnd");
            }
            else
            {
                inShadow.text = I18n.Ugc.Get("lightingScreenShadeStart");
            }
            shadowOverlayLock.SetDisplay(!startShadowModeActive);
        }

        /// <summary>
        /// Writes the flag's value as a shade point or removes the point at the cursor, then flips
        /// the flag and refreshes; the refresh may flip it again through UpdateToolbox.
        /// </summary>
        private void OnShadowEntryValueChangedShadow()
        {
            OnShadowEntryValueChangedShadow(startShadowModeActive);
            startShadowModeActive = !startShadowModeActive;
            UpdateToolbox();
        }
        /// <summary>
        /// Adds a shading point at the cursor whose InShadow is the current flag. If a point is
        /// already there, it is removed instead and the toolbox refreshed, skipping the label
        /// update.
        /// </summary>
        private void OnShadowEntryValueChangedShadow(bool shadowIsActive)
        {
            var newValue = controller.LightingController.ShadingPoints.GetCurrentState();
            newValue.InShadow = startShadowModeActive;

            var point = controller.LightingController.ShadingPoints.GetCurrentPoint();
            if (point == null)
            {
                controller.LightingController.ShadingPoints.AddPoint(controller.TimelineCursorDistance, newValue);
            }
            else
            {
                controller.LightingController.ShadingPoints.RemovePoint(point);
                UpdateToolbox();
                return;
            }

            UpdateShadowButtonText();
        }
        /// <summary>
        /// A new shading point gets InShadow null and an existing one keeps its own, so editing
        /// intensity here never starts or ends a shade.
        /// </summary>
        private void OnIntensityValueChangedShadow(ChangeEvent<float> e)
        {
            var newValue = controller.LightingController.ShadingPoints.GetCurrentState();
            newValue.Intensity = e.newValue / 100;
            var point = controller.LightingController.ShadingPoints.GetCurrentPoint();
            if (point == null)
            {
                newValue.InShadow = null;
                controller.LightingController.ShadingPoints.AddPoint(controller.TimelineCursorDistance, newValue);
            }
            else
            {
                newValue.InShadow = point.InShadow;
                controller.LightingController.ShadingPoints.ChangePoint(point.Id, point.Frame, newValue);
            }
        }

        /// <summary>
        /// Same add-or-change pattern for shadow strength on the intensity track.
        /// </summary>
        private void OnShadowValueChanged(ChangeEvent<float> e)
        {
            var newValue = controller.LightingController.IntensityPoints.GetCurrentState();
            newValue.ShadowStrength = e.newValue / 100;
            var point = controller.LightingController.IntensityPoints.GetCurrentPoint();
            if (point == null)
            {
                controller.LightingController.IntensityPoints.AddPoint(controller.TimelineCursorDistance, newValue);
            }
            else
            {
                controller.LightingController.IntensityPoints.ChangePoint(point.Id, point.Frame, newValue);
            }
        }

        /// <summary>
        /// Shadow strength on the shading track, with InShadow handled as in
        /// OnIntensityValueChangedShadow.
        /// </summary>
        private void OnShadowValueChangedShadow(ChangeEvent<float> e)
        {
            var newValue = controller.LightingController.ShadingPoints.GetCurrentState();
            newValue.ShadowStrength = e.newValue / 100;
            var point = controller.LightingController.ShadingPoints.GetCurrentPoint();
            if (point == null)
            {
                newValue.InShadow = null;
                controller.LightingController.ShadingPoints.AddPoint(controller.TimelineCursorDistance, newValue);
            }
            else
            {
                newValue.InShadow = point.InShadow;
                controller.LightingController.ShadingPoints.ChangePoint(point.Id, point.Frame, newValue);
            }
        }

        /// <summary>
        /// Slider path: the value is relative temperature times 100, so 40 stores 0.4.
        /// </summary>
        private void OnTemperatureValueChanged(ChangeEvent<float> e)
        {
            var newValue = controller.LightingController.IntensityPoints.GetCurrentState();
            newValue.Temperature = e.newValue / 100;
            var point = controller.LightingController.IntensityPoints.GetCurrentPoint();
            if (point == null)
            {
                controller.LightingController.IntensityPoints.AddPoint(controller.TimelineCursorDistance, newValue);
            }
            else
            {
                controller.LightingController.IntensityPoints.ChangePoint(point.Id, point.Frame, newValue);
            }
        }

        /// <summary>
        /// Temperature slider for the shading track, with InShadow kept as in the other shading
        /// handlers.
        /// </summary>
        private void OnTemperatureValueChangedShadow(ChangeEvent<float> e)
        {
            var newValue = controller.LightingController.ShadingPoints.GetCurrentState();
            newValue.Temperature = e.newValue / 100;
            var point = controller.LightingController.ShadingPoints.GetCurrentPoint();
            if (point == null)
            {
                newValue.InShadow = null;
                controller.LightingController.ShadingPoints.AddPoint(controller.TimelineCursorDistance, newValue);
            }
            else
            {
                newValue.InShadow = point.InShadow;
                controller.LightingController.ShadingPoints.ChangePoint(point.Id, point.Frame, newValue);
            }
        }

        /// <summary>
        /// Field path: the Kelvin entry is clamped to the allowed Kelvin range first, then
        /// converted to the relative value the track stores, so an entry outside the range lands on
        /// the nearest bound.
        /// </summary>
        private void OnTemperatureValueChangedKelvin(ChangeEvent<float> e)
        {
            float value = ARLightingController.TemperatureKelvinToRelative(Mathf.Clamp(e.newValue, ARLightingController.TemperatureKelvinMin, ARLightingController.TemperatureKelvinMax));
            var newValue = controller.LightingController.IntensityPoints.GetCurrentState();
            newValue.Temperature = value;
            var point = controller.LightingController.IntensityPoints.GetCurrentPoint();
            if (point == null)
            {
                controller.LightingController.IntensityPoints.AddPoint(controller.TimelineCursorDistance, newValue);
            }
            else
            {
                controller.LightingController.IntensityPoints.ChangePoint(point.Id, point.Frame, newValue);
            }
        }

        /// <summary>
        /// Kelvin field for the shading track; clamping works as in
        /// OnTemperatureValueChangedKelvin, and InShadow as in the other shading handlers.
        /// </summary>
        private void OnTemperatureValueChangedKelvinShadow(ChangeEvent<float> e)
        {
            float value = ARLightingController.TemperatureKelvinToRelative(Mathf.Clamp(e.newValue, ARLightingController.TemperatureKelvinMin, ARLightingController.TemperatureKelvinMax));

            var newValue = controller.LightingController.ShadingPoints.GetCurrentState();
            newValue.Temperature = value;
            var point = controller.LightingController.ShadingPoints.GetCurrentPoint();
            if (point == null)
            {
                newValue.InShadow = null;
                controller.LightingController.ShadingPoints.AddPoint(controller.TimelineCursorDistance, newValue);
            }
            else
            {
                newValue.InShadow = point.InShadow;
                controller.LightingController.ShadingPoints.ChangePoint(point.Id, point.Frame, newValue);
            }
        }

        /// <summary>
        /// Ambient on the intensity track; the UI value divided by 100 is stored, so 25 becomes
        /// 0.25.
        /// </summary>
        private void OnAmbientValueChanged(ChangeEvent<float> e)
        {
            var newValue = controller.LightingController.IntensityPoints.GetCurrentState();
            newValue.Ambient = e.newValue / 100;
            var point = controller.LightingController.IntensityPoints.GetCurrentPoint();
            if (point == null)
            {
                controller.LightingController.IntensityPoints.AddPoint(controller.TimelineCursorDistance, newValue);
            }
            else
            {
                controller.LightingController.IntensityPoints.ChangePoint(point.Id, point.Frame, newValue);
            }
        }

        /// <summary>
        /// Ambient on the shading track, with InShadow kept as in the other shading handlers.
        /// </summary>
        private void OnAmbientValueChangedShadow(ChangeEvent<float> e)
        {
            var newValue = controller.LightingController.ShadingPoints.GetCurrentState();
            newValue.Ambient = e.newValue / 100;
            var point = controller.LightingController.ShadingPoints.GetCurrentPoint();
            if (point == null)
            {
                newValue.InShadow = null;
                controller.LightingController.ShadingPoints.AddPoint(controller.TimelineCursorDistance, newValue);
            }
            else
            {
                newValue.InShadow = point.InShadow;
                controller.LightingController.ShadingPoints.ChangePoint(point.Id, point.Frame, newValue);
            }
        }

        /// <summary>
        /// Pairs the new height with the azimuth currently in its field, so the stored direction
        /// holds both values.
        /// </summary>
        private void OnHeightChange(ChangeEvent<float> e)
        {
            var point = controller.LightingController.DirectionPoints.GetCurrentPoint();
            if (point == null)
            {
                controller.LightingController.DirectionPoints.AddPoint(controller.TimelineCursorDistance, (e.newValue, azimuthField.value));
            }
            else
            {
                controller.LightingController.DirectionPoints.ChangePoint(point.Id, point.Frame, (e.newValue, azimuthField.value));
            }
        }

        /// <summary>
        /// Pairs the new azimuth with the height currently in its field.
        /// </summary>
        private void OnAzimuthChange(ChangeEvent<float> e)
        {
            var point = controller.LightingController.DirectionPoints.GetCurrentPoint();
            if (point == null)
            {
                controller.LightingController.DirectionPoints.AddPoint(controller.TimelineCursorDistance, (heightField.value, e.newValue));
            }
            else
            {
                controller.LightingController.DirectionPoints.ChangePoint(point.Id, point.Frame, (heightField.value, e.newValue));
            }
        }

        /// <summary>
        /// The widget reports height and azimuth together, so no field is read here.
        /// </summary>
        private void OnDirectionChange(float height, float azimuth)
        {
            var point = controller.LightingController.DirectionPoints.GetCurrentPoint();
            if (point == null)
            {
                controller.LightingController.DirectionPoints.AddPoint(controller.TimelineCursorDistance, (height, azimuth));
            }
            else
            {
                controller.LightingController.DirectionPoints.ChangePoint(point.Id, point.Frame, (height, azimuth));
            }
        }

        /// <summary>
        /// Lets callers outside this class refresh the direction widget's debug view.
        /// </summary>
        public void UpdateCompassDebugView()
        {
            directionWidget.UpdateDebugView();
        }

        /// <summary>
        /// Places the keyframe at its route distance, with one vertical lane per type: shading at
        /// 50%, lighting at 20%, and anything else, such as direction, at 80%. Temp keyframes are
        /// always marked selected, and a regular point that also appears among temp points gets the
        /// shadow class.
        /// </summary>
        private TemplateContainer CreateKeyframe(ARPositionedObject keyPoint, bool temp = false)
        {
            var keyframe = keyframeAsset.Instantiate();
            keyframe.AddToClassList("keyframe");
            keyframe.style.position = Position.Absolute;
            if (keyPoint is ARShadingModel)
            {
                keyframe.style.top = new Length(50f, LengthUnit.Percent);
            }
            else if (keyPoint is ARLightingModel)
            {
                keyframe.style.top = new Length(20, LengthUnit.Percent);
            }
            else
            {
                keyframe.style.top = new Length(80, LengthUnit.Percent);
            }
            keyframe.style.left = timelineRuler.LocalPositionFromDistance((keyPoint as IHaveCachedDistance).DistanceOnRoute, true);
            var keyframeImage = keyframe.Q(null, "keyframe__point");

            // OnDrag is set after construction because a lambda inside the object initializer
            // cannot read manipulator before the variable is assigned.
            var manipulator = new BaseCapturingPointerManipulator(MouseButton.LeftMouse)
            {
                OnClick = _ => KeyPointClicked(keyPoint.Id),
                OnDoubleClick = _ => controller.LightingController.AllPoints.JumpToPoint(keyPoint)
            };
            manipulator.OnDrag = (pos, _) => OnDragPoint(keyPoint.Id, pos, manipulator);
            keyframeImage.AddManipulator(manipulator);
            if (!temp && controller.LightingController.AllPoints.TempPoints.Any(x => x.Item1.Id  == keyPoint.Id))
            {
                keyframeImage.AddToClassList("shadow");
            }
            if (temp || controller.LightingController.AllPoints.SelectedPoints.Contains(keyPoint.Id))
            {
                keyframeImage.AddToClassList("selected");
            }

            // Only lighting and direction points get tooltips. Example: intensity 0.456 shows as
            // 45.6%, and the distance is measured from the route start.
            if (keyPoint is ARLightingModel lightPoint)
            {
                var dist = controller.GetDistanceFromStart(lightPoint.DistanceOnRoute);
                keyframeImage.tooltip = $"Intensity {lightPoint.Intensity * 100:0.#}%\n" +
                                        $"Shadow {lightPoint.ShadowStrength * 100:0.#}%\n" +
                                        $"Temperature {ARLightingController.TemperatureRelativeToKelvin(lightPoint.Temperature):0}K\n" +
                                        $"Ambient {lightPoint.Ambient * 100:0.#}%\n" +
                                        $"at {dist:0.#}m";
            }
            if (keyPoint is ARLightDirectionModel directionPoint)
            {
                var dist = controller.GetDistanceFromStart(directionPoint.DistanceOnRoute);
                keyframeImage.tooltip = $"Height {directionPoint.Height:0.#}°\n" +
                                        $"Azimuth {directionPoint.Azimuth:0.#}°\n" +
                                        $"at {dist:0.#}m";
            }
            return keyframe;
        }

        /// <summary>
        /// The span runs from the start point's position to the end point's position, or to the
        /// position for float.MaxValue when there is no end point.
        /// </summary>
        private TemplateContainer CreateKeyframeArea(ARPositionedObject keyPointStart, ARPositionedObject keyPointEnd, bool temp = false)
        {
            var keyframeAreaStart = timelineRuler.LocalPositionFromDistance((keyPointStart as IHaveCachedDistance).DistanceOnRoute, true);
            float keyframeAreaEnd;
            if (keyPointEnd != null)
            {
                keyframeAreaEnd = timelineRuler.LocalPositionFromDistance((keyPointEnd as IHaveCachedDistance).DistanceOnRoute, true);
            }
            else
            {
                // draw "to infinity"
                keyframeAreaEnd = timelineRuler.LocalPositionFromDistance(float.MaxValue, true);
            }
            var keyframeAreaDistance = keyframeAreaEnd - keyframeAreaStart;
            // A width of zero or less yields null, so callers add the element only when it is not
            // null.
            if (keyframeAreaDistance <= 0) return null;
            var keyframeArea = KeyAreaAsset.Instantiate();
            keyframeArea.AddToClassList("keyframe");
            keyframeArea.style.position = Position.Absolute;
            keyframeArea.style.top = new Length(50, LengthUnit.Percent);
            keyframeArea.style.left = keyframeAreaStart;
            keyframeArea.style.width = keyframeAreaDistance;
            return keyframeArea;
        }

        /// <summary>
        /// Shift passes the id to SelectPoint, Ctrl passes it with false, and no modifier passes it
        /// to SelectPoints.
        /// </summary>
        private void KeyPointClicked(Guid id)
        {
            if (ScreenInput.GetShift())
                controller.LightingController.AllPoints.SelectPoint(id);
            else if (ScreenInput.GetCtrl())
                controller.LightingController.AllPoints.SelectPoint(id, false);
            else
                controller.LightingController.AllPoints.SelectPoints(id);
        }

        /// <summary>
        /// Dragging an unselected keyframe first selects it through SelectPoints(id), so the drag
        /// moves it. The pointer position is then converted from the keyframe element's space to
        /// the timeline's, and tracking passes to timelineViewManipulator, whose OnStolenDrag turns
        /// x into a route distance for AllPoints.OnPointDrag.
        /// </summary>
        private void OnDragPoint(Guid id, Vector2 pos, BaseCapturingPointerManipulator old)
        {
            if (!controller.LightingController.AllPoints.SelectedPoints.Contains(id))
                controller.LightingController.AllPoints.SelectPoints(id);
            var localPosition = timelineView.WorldToLocal(DraggedKeyframe(keyframes, tempKeyframes, id, old).LocalToWorld(pos));
            timelineViewManipulator.StealDragTracking(localPosition, old);
        }

        /// <summary> Creates or deletes the intensity keyframe at the given distance </summary>
        private void ToggleIntensityKeyframe(float dist)
        {
            // A new point copies the current state at the cursor; afterwards SelectPoints is
            // called with no ids and the timeline is rebuilt.
            var point = controller.LightingController.IntensityPoints.GetCurrentPoint();
            if (point == null)
            {
                var value = controller.LightingController.IntensityPoints.GetCurrentState();
                controller.LightingController.IntensityPoints.AddPoint(dist, value);
            }
            else
            {
                controller.LightingController.IntensityPoints.RemovePoint(point);
            }

            controller.LightingController.AllPoints.SelectPoints();
            UpdateKeyframes();
        }
        /// <summary>
        /// When no shading point is at the cursor, adds one whose InShadow flips the current state.
        /// Unknown becomes true and false becomes true; true becomes false, or null when
        /// GetEnclosurePoint finds a point for the cursor's frame. An existing point is removed
        /// instead.
        /// </summary>
        private void ToggleShadeKeyframe(float dist)
        {
            var point = controller.LightingController.ShadingPoints.GetCurrentPoint();
            if (point == null)
            {
                var value = controller.LightingController.ShadingPoints.GetCurrentState();
                if (value.InShadow != null)
                {
                    var enclosurePoint = controller.LightingController.GetEnclosurePoint(controller.SceneController.GetFrame(dist));
                    if(value.InShadow == true && enclosurePoint != null)
                    {
                        value.InShadow = null;
                    }
                    else
                    {
                        value.InShadow = !value.InShadow;
                    }
                }
                else
                {
                    value.InShadow = true;
                }

                controller.LightingController.ShadingPoints.AddPoint(dist, value);
            }
            else
            {
                controller.LightingController.ShadingPoints.RemovePoint(point);
            }

            controller.LightingController.AllPoints.SelectPoints();
            UpdateKeyframes();
        }

        /// <summary> Creates or deletes the direction keyframe at the given distance </summary>
        private void ToggleDirectionKeyframe(float dist)
        {
            // A new direction point copies the current height and azimuth at the cursor.
            var point = controller.LightingController.DirectionPoints.GetCurrentPoint();
            if (point == null)
            {
                var (height, azimuth) = controller.LightingController.DirectionPoints.GetCurrentState();
                controller.LightingController.DirectionPoints.AddPoint(dist, (height, azimuth));
            }
            else
            {
                controller.LightingController.DirectionPoints.RemovePoint(point);
            }

            controller.LightingController.AllPoints.SelectPoints();
            UpdateKeyframes();
        }

        /// <summary>
        /// Handles play, seek, undo and redo shortcuts; a precise seek moves 1 instead of 10. The
        /// key checks form one else-if chain, so at most one fires per call, and Ctrl+C, V and X
        /// are tested before plain C, so copying does not also toggle a keyframe.
        /// </summary>
        protected override void GlobalKeyHandling()
        {
            base.GlobalKeyHandling();
            var shortcutController = ShortcutController.Instance;
            shortcutController.CheckInput(ShortcutActionType.VideoPlayToggle, () => controller.ScenePositionController.TogglePlay());
            shortcutController.CheckInput(ShortcutActionType.VideoForward, (bool precise) => controller.ScenePositionController.JumpDistance(precise ? 1f : 10f));
            shortcutController.CheckInput(ShortcutActionType.VideoBackward, (bool precise) => controller.ScenePositionController.JumpDistance(precise ? -1f : -10f));
            shortcutController.CheckInput(ShortcutActionType.HistoryUndo, controller.Undo);
            shortcutController.CheckInput(ShortcutActionType.HistoryRedo, controller.Redo);


            if (ScreenInput.GetKeyDown(KeyCode.Delete) || ScreenInput.GetKeyDown(KeyCode.Backspace))
                controller.LightingController.AllPoints.RemoveSelectedPoints();
            else if (ScreenInput.GetKeyDown(KeyCode.Escape))
                controller.LightingController.AllPoints.SelectPoints();
            else if (ScreenInput.GetCtrlKeyDown(KeyCode.C))
                controller.LightingController.AllPoints.CopySelectionToClipboard();
            else if (ScreenInput.GetCtrlKeyDown(KeyCode.V))
                controller.LightingController.AllPoints.PasteFromClipboard(controller.TimelineCursorDistance);
            else if (ScreenInput.GetCtrlKeyDown(KeyCode.X))
            {
                controller.LightingController.AllPoints.CopySelectionToClipboard();
                controller.LightingController.AllPoints.RemoveSelectedPoints();
            }
            else if (ScreenInput.GetKeyDown(KeyCode.C))
            {
                // C toggles a keyframe in whichever panel is shown.
                if (shadingIsActive)
                {
                    ToggleShadeKeyframe(controller.TimelineCursorDistance);
                }
                else
                {
                    ToggleIntensityKeyframe(controller.TimelineCursorDistance);
                }
            }
        }

        /// <summary>
        /// Previous and next keyframe move across all tracks through AllPoints, unlike the
        /// per-track keyframe controls.
        /// </summary>
        protected override void JumpToPreviousKeyframe() =>
            controller.LightingController.AllPoints.JumpToPoint(controller.LightingController.AllPoints.GetPreviousPoint());

        protected override void JumpToNextKeyframe() =>
            controller.LightingController.AllPoints.JumpToPoint(controller.LightingController.AllPoints.GetNextPoint());

        /// <summary>
        /// Only calls RemovePointsAt at the cursor distance through AllPoints.
        /// </summary>
        protected override void ToggleKeyframe() => controller.LightingController.AllPoints.RemovePointsAt(controller.TimelineCursorDistance);
    }
}
