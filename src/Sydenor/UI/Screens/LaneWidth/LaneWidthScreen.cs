/*
 * Runs the lane-width editing screen. Lane-width keyframes appear on a timeline where they can be
 * selected, box-selected, dragged, created and removed, and the left and right widths can be set
 * with a slider, two number fields or keyboard shortcuts. All edits go through
 * LaneWidthScreenController and its LaneWidthController; the screen itself only rebuilds timeline
 * elements in UpdateKeyframes and mirrors the current state in UpdateToolbox. Initialize must run
 * before LoadViews, because LoadViews reads controller.LaneWidthController while building the
 * timeline manipulator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.Object;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Shortcuts;
using SydenorLib.Utils;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.LaneWidth
{
	public class LaneWidthScreen : EditRouteScreenBase
	{
		public override ScreenStep CurrentStep => ScreenStep.LaneWidth;

		/// <summary>
		/// Maps each width point's Id to its timeline element, or to null when the point lies
		/// outside the visible ruler range; rectangle selection skips the null entries.
		/// </summary>
		private readonly Dictionary<Guid, VisualElement> keyframes = new();
		/// <summary>
		/// Same Id-to-element mapping for the controller's temp points, again with null for points
		/// that are off screen.
		/// </summary>
		private readonly Dictionary<Guid, VisualElement> tempKeyframes = new();
		/// <summary>
		/// Elements for split points; off-screen split points get no entry at all.
		/// </summary>
		private readonly Dictionary<Guid, VisualElement> splitKeyframes = new();

		private LaneWidthScreenController controller;

		private KeyframeControl widthKeyframeControl;

		private FloatField widthLeftField;
		private FloatField widthRightField;
		private MinMaxSlider widthSlider;
		private VisualElement timelineSelectionRect;
		private Toggle leftHandToggle;

		private TimelineViewManipulator timelineViewManipulator;

		protected override void Initialize()
		{
			base.Initialize();
			controller = new LaneWidthScreenController(this);
			// The base class receives the same controller instance, so shared base behaviour and
			// this screen act on one state.
			baseController = controller;
		}

		protected override void LoadViews()
		{
			base.LoadViews();

			var toolbox = root.Q("ToolBox");
			widthLeftField = toolbox.Q<FloatField>("WidthLeftField");
			widthRightField = toolbox.Q<FloatField>("WidthRightField");
			widthSlider = toolbox.Q<MinMaxSlider>("WidthSlider");
			leftHandToggle = toolbox.Q<Toggle>("LeftHandToggle");

			timelineSelectionRect = root.Q(null, "selection-rect");

			// The slider's dragger, tracker and input stop receiving pointer events, so the slider
			// is effectively display-only.
			widthSlider.Q(null, MinMaxSlider.draggerUssClassName).pickingMode = PickingMode.Ignore;
			widthSlider.Q(null, MinMaxSlider.trackerUssClassName).pickingMode = PickingMode.Ignore;
			widthSlider.Q(null, MinMaxSlider.inputUssClassName).pickingMode = PickingMode.Ignore;

			// The slider holds the left width negated on x and the right width on y. Widths 2 and
			// 3 show as (-2, 3), so each side can display up to 5.
			widthSlider.lowLimit = -5f;
			widthSlider.highLimit = 5f;

			widthSlider.RegisterValueChangedCallback(OnWidthValueChanged);

			widthKeyframeControl = new KeyframeControl(toolbox.Q("WidthKeyframeControl"));

			widthKeyframeControl.ToggleCurrent += () => ToggleWidthKeyFrame(controller.TimelineCursorDistance);
			widthKeyframeControl.GoToPrevious += () => controller.LaneWidthController.AllPoints.JumpToPoint(controller.LaneWidthController.WidthPoints.GetPreviousPoint());
			widthKeyframeControl.GoToNext += () => controller.LaneWidthController.AllPoints.JumpToPoint(controller.LaneWidthController.WidthPoints.GetNextPoint());

			widthLeftField.RegisterValueChangedCallback(OnWidthLeftValueChanged);
			widthRightField.RegisterValueChangedCallback(OnWidthRightValueChanged);

			leftHandToggle.RegisterValueChangedCallback(evt => OnRouteLeftHandinessChanged(evt.newValue));

			timelineView.pickingMode = PickingMode.Position;
			// OnStolenDragEnd is a method group bound right here, so
			// controller.LaneWidthController must already exist. OnStolenDrag turns the pointer x
			// into a route distance through the ruler.
			timelineViewManipulator = new TimelineViewManipulator
			{
				OnClick = _ => OnTimelineClick(),
				OnRectSelection = (start, end, _) => OnRectSelectionDrag(start, end),
				OnRectSelectionEnd = OnRectSelectionEnd,
				OnStolenDrag = pos => controller.LaneWidthController.AllPoints.OnPointDrag(timelineRuler.DistanceFromLocalPosition(pos.x)),
				OnStolenDragEnd = controller.LaneWidthController.AllPoints.OnPointDragEnd
			};
			// A drag that ends without being stolen also hides the selection rectangle.
			timelineViewManipulator.OnDragEnd += _ => OnRectSelectionEnd();
			timelineView.AddManipulator(timelineViewManipulator);

			// The selection rectangle starts hidden.
			OnRectSelectionEnd();

			// The full-screen loading overlay stays up while the controller reloads, with progress
			// reported through UpdateProgress.
			ShowFullScreenLoading();

			controller.OnScreenReloaded(UpdateProgress);
		}

		//
		// Timeline
		//
		private void OnTimelineClick()
		{
			// A plain click on empty timeline space calls SelectPoints with no ids, the same call
			// Escape makes. Shift or Ctrl leave the selection unchanged.
			if (!ScreenInput.GetShift() && !ScreenInput.GetCtrl())
			{
				controller.LaneWidthController.AllPoints.SelectPoints();
			}
		}

		private void OnRectSelectionDrag(Vector2 startPos, Vector2 endPos)
		{
			// Both corners are sorted and clamped to the timeline's resolved size. Dragging from
			// (50,10) to (20,40) gives xMin 20, width 30, yMin 10, height 30.
			var xMin = Mathf.Clamp(Mathf.Min(startPos.x, endPos.x), 0, timelineView.resolvedStyle.width);
			var xMax = Mathf.Clamp(Mathf.Max(startPos.x, endPos.x), 0, timelineView.resolvedStyle.width);

			var yMin = Mathf.Clamp(Mathf.Min(startPos.y, endPos.y), 0, timelineView.resolvedStyle.height);
			var yMax = Mathf.Clamp(Mathf.Max(startPos.y, endPos.y), 0, timelineView.resolvedStyle.height);

			var rect = new Rect(new Vector2(xMin, yMin), new Vector2(xMax - xMin, yMax - yMin));

			// A rectangle narrower or shorter than 2 pixels counts as a click, not a box
			// selection: it is hidden and the selection is left as it is.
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

			var currentSelection = controller.LaneWidthController.AllPoints.SelectedPoints;
			// A keyframe counts as inside when its resolved left/top corner falls in the
			// rectangle; off-screen points (null) can never be box-selected.
			var selection = keyframes
				.Where(x => x.Value != null && rect.Contains(new Vector2(x.Value.resolvedStyle.left, x.Value.resolvedStyle.top)))
				.Select(x => x.Key)
				.ToList();

			if (ScreenInput.GetShift())
			{
				// With Shift, the existing selection is appended to the points in the rectangle.
				selection.AddRange(currentSelection);
			}
			else if (ScreenInput.GetCtrl())
			{
				// With Ctrl, the result is the existing selection minus the points in the
				// rectangle.
				selection = currentSelection.Except(selection).ToList();
			}

			controller.LaneWidthController.AllPoints.SelectPoints(selection);
		}

		private void OnRectSelectionEnd()
		{
			timelineSelectionRect.SetDisplay(false);
		}

		public override void UpdateKeyframes()
		{
			// Every timeline element is discarded and rebuilt from controller state, so the
			// dictionaries always match the latest points, selection and ruler range.
			keyframes.Values.ForEach(x => x?.RemoveFromHierarchy());
			keyframes.Clear();

			tempKeyframes.Values.ForEach(x => x?.RemoveFromHierarchy());
			tempKeyframes.Clear();

			splitKeyframes.Values.ForEach(x => x?.RemoveFromHierarchy());
			splitKeyframes.Clear();

			controller.SceneController.GetSplitPoints().ForEach(x =>
			{
				// Split points are positioned by the distance of their frame.
				if (!timelineRuler.IsDistanceVisible(controller.SceneController.GetDistance(x.Frame)))
				{ return; }

				var element = CreateSplitKeyframe(x);
				timelineView.Add(element);
				splitKeyframes.Add(x.Id, element);
			});

			controller.LaneWidthController.WidthPoints.GetPoints().ForEach(x =>
			{
				// Off-screen width points still get an Id entry, with a null element.
				if (!timelineRuler.IsDistanceVisible(x.DistanceOnRoute))
				{
					keyframes.Add(x.Id, null);
					return;
				}

				var element = CreateKeyframe(x);
				timelineView.Add(element);
				keyframes.Add(x.Id, element);
			});

			controller.LaneWidthController.AllPoints.TempPoints.ForEach(x =>
			{
				var arModel = x.Item1;
				// Temp point models are cast to IHaveCachedDistance, so each one must implement
				// it.
				if (!timelineRuler.IsDistanceVisible((arModel as IHaveCachedDistance).DistanceOnRoute))
				{
					tempKeyframes.Add(arModel.Id, null);
					return;
				}
				var element = CreateKeyframe(arModel, true);
				timelineView.Add(element);
				tempKeyframes.Add(arModel.Id, element);
			});

			// Tooltips are set up only after all elements exist, and the toolbox is then synced to
			// the cursor.
			TooltipCreation(timelineView);
			UpdateToolbox();
		}

		protected override void UpdateToolbox()
		{
			// With no width point exactly at the cursor, the keyframe controls show the current
			// position as inactive.
			var currentPoint = controller.LaneWidthController.WidthPoints.GetCurrentPoint();
			widthKeyframeControl.SetCurrentPositionActive(currentPoint != null);
			globalKeyframeControl.SetCurrentPositionActive(currentPoint != null);

			// GetCurrentState gives the widths at the cursor even where there is no point there.
			// The values are written without notify so that refreshing does not call the change
			// handlers, which would add or modify points.
			var (width, width2) = controller.LaneWidthController.WidthPoints.GetCurrentState();
			widthSlider.SetValueWithoutNotify(new Vector2(-width, width2));
			widthLeftField.SetValueWithoutNotify(width);
			widthRightField.SetValueWithoutNotify(width2);
		}

		//
		// Width
		//

		private void OnWidthValueChanged(ChangeEvent<Vector2> e)
		{
			// Undoes the negation used for the slider's x value.
			var width = -e.newValue.x;
			var width2 = e.newValue.y;

			var currentPoint = controller.LaneWidthController.WidthPoints.GetCurrentPoint();
			if (currentPoint == null)
			{
				// Editing where no key exists creates one at the cursor distance with the new
				// widths.
				controller.LaneWidthController.WidthPoints.AddPoint(controller.TimelineCursorDistance, (width, width2));
			}
			else
			{
				controller.LaneWidthController.ModifyWidthKeyPoint(currentPoint.Id, currentPoint.Frame, width, width2);
			}
		}

		private void MoveWidthRelative(float deltaLeft, float deltaRight)
		{
			// With no point at the cursor, a key is first created from the scene's lane width at
			// the cursor frame, then the deltas are applied to it.
			var point = controller.LaneWidthController.WidthPoints.GetCurrentPoint() ?? controller.LaneWidthController.WidthPoints.AddPoint(controller.TimelineCursorDistance, controller.SceneController.GetLaneWidth(controller.TimelineCursorFrame));
			controller.LaneWidthController.ModifyWidthKeyPointRelative(point.Id, point.Frame, deltaLeft, deltaRight);
		}

		private void OnWidthLeftValueChanged(ChangeEvent<float> e)
		{
			var width = e.newValue;

			var currentPoint = controller.LaneWidthController.WidthPoints.GetCurrentPoint();
			if (currentPoint == null)
			{
				// The right width comes from the state at the cursor, so only the left side
				// changes.
				var (_, width2) = controller.LaneWidthController.WidthPoints.GetCurrentState();
				controller.LaneWidthController.WidthPoints.AddPoint(controller.TimelineCursorDistance, (width, width2));
			}
			else
			{
				// Only the left side changes; the point's stored right width is kept.
				controller.LaneWidthController.ModifyWidthKeyPoint(currentPoint.Id, currentPoint.Frame, width, currentPoint.Right);
			}
		}

		private void OnWidthRightValueChanged(ChangeEvent<float> e)
		{
			var width2 = e.newValue;

			var currentPoint = controller.LaneWidthController.WidthPoints.GetCurrentPoint();
			if (currentPoint == null)
			{
				// The left width comes from the state at the cursor, so only the right side
				// changes.
				var (width, _) = controller.LaneWidthController.WidthPoints.GetCurrentState();
				controller.LaneWidthController.WidthPoints.AddPoint(controller.TimelineCursorDistance, (width, width2));
			}
			else
			{
				controller.LaneWidthController.ModifyWidthKeyPoint(currentPoint.Id, currentPoint.Frame, currentPoint.Left, width2);
			}
		}

		//
		// Keyframes
		//
		private TemplateContainer CreateKeyframe(ARPositionedObject keyPoint, bool temp = false)
		{
			// Builds one timeline marker. It is also used for temp points, which are always drawn
			// as selected.
			var keyframe = keyframeAsset.Instantiate();
			keyframe.AddToClassList("keyframe");
			keyframe.style.position = Position.Absolute;

			// Set Position
			if (keyPoint is ARVisibilityModel)
				keyframe.style.top = new Length(33, LengthUnit.Percent);
			else
				keyframe.style.top = new Length(66, LengthUnit.Percent);

			keyframe.style.left = timelineRuler.LocalPositionFromDistance((keyPoint as IHaveCachedDistance).DistanceOnRoute);

			// Data
			var keyframePoint = keyframe.Q(null, "keyframe__point");

			var manipulator = new BaseCapturingPointerManipulator(MouseButton.LeftMouse)
			{
				OnClick = _ => KeyPointClicked(keyPoint.Id),
				OnDoubleClick = _ => controller.LaneWidthController.AllPoints.JumpToPoint(keyPoint),
			};
			// OnDrag is set after construction because it passes the manipulator itself to
			// OnDragPoint.
			manipulator.OnDrag = (pos, _) => OnDragPoint(keyPoint.Id, pos, manipulator);
			keyframePoint.AddManipulator(manipulator);

			// Visuals
			if (!temp && controller.LaneWidthController.AllPoints.TempPoints.Any(x => x.Item1.Id == keyPoint.Id))
			{
				keyframePoint.AddToClassList("shadow");
			}

			if (temp || controller.LaneWidthController.AllPoints.SelectedPoints.Contains(keyPoint.Id))
			{
				keyframePoint.AddToClassList("selected");
			}

			// Tooltips
			if (keyPoint is ARVisibilityModel visibility)
			{
				var distFromStart = controller.GetDistanceFromStart(visibility.DistanceOnRoute);
				// Tooltips show values and the distance from the start to one decimal, e.g. "Width
				// 1.5 - 2 at 120.3m".
				keyframePoint.tooltip = $"Visibility {visibility.Visibility:0.#} at {distFromStart:0.#}m";
			}
			else if (keyPoint is ARLaneWidthModel width)
			{
				var distFromStart = controller.GetDistanceFromStart(width.DistanceOnRoute);
				keyframePoint.tooltip = $"Width {width.Left:0.#} - {width.Right:0.#} at {distFromStart:0.#}m";
			}

			return keyframe;
		}

		private void KeyPointClicked(Guid id)
		{
			// Shift-click calls SelectPoint with true and Ctrl-click with false; a plain click
			// makes this point the only selection.
			if (ScreenInput.GetShift())
			{
				controller.LaneWidthController.AllPoints.SelectPoint(id, true);
			}
			else if (ScreenInput.GetCtrl())
			{
				controller.LaneWidthController.AllPoints.SelectPoint(id, false);
			}
			else
			{
				controller.LaneWidthController.AllPoints.SelectPoints(id);
			}
		}

		private void OnDragPoint(Guid id, Vector2 pos, BaseCapturingPointerManipulator old)
		{
			// Dragging an unselected point first makes it the only selection, so the drag moves
			// that point rather than an earlier selection.
			if (!controller.LaneWidthController.AllPoints.SelectedPoints.Contains(id))
			{
				controller.LaneWidthController.AllPoints.SelectPoints(id);
			}

			// The pointer position is converted from the dragged marker's space to timeline space.
			// The drag is then handed to the timeline manipulator, which reports movement through
			// OnStolenDrag.
			var localPos = timelineView.WorldToLocal(DraggedKeyframe(keyframes, tempKeyframes, id, old).LocalToWorld(pos));
			timelineViewManipulator.StealDragTracking(localPos, old);
		}


		/// <summary>
		/// Removes the width point at the cursor if one exists; otherwise adds one at dist using
		/// the current widths. Either way the selection is cleared and the timeline rebuilt.
		/// </summary>
		private void ToggleWidthKeyFrame(float dist)
		{
			var currentPoint = controller.LaneWidthController.WidthPoints.GetCurrentPoint();
			if (currentPoint == null)
			{
				var (width, width2) = controller.LaneWidthController.WidthPoints.GetCurrentState();
				controller.LaneWidthController.WidthPoints.AddPoint(dist, (width, width2));
			}
			else
			{
				controller.LaneWidthController.WidthPoints.RemovePoint(currentPoint);
			}

			controller.LaneWidthController.AllPoints.SelectPoints();

			UpdateKeyframes();
		}

		private void OnRouteLeftHandinessChanged(bool value)
		{
			controller.LeftHanded = value;
		}

		public override void OnLoadingFinished()
		{
			base.OnLoadingFinished();
			// Shows the controller's handedness once loading is done, without notify so the value
			// is not written back.
			leftHandToggle.SetValueWithoutNotify(controller.LeftHanded);
		}

		//
		// Shortcuts
		//
		protected override void GlobalKeyHandling()
		{
			base.GlobalKeyHandling();
			var shortcutController = ShortcutController.Instance;

			shortcutController.CheckInput(ShortcutActionType.VideoPlayToggle, () => controller.ScenePositionController.TogglePlay(), burst: false);

			// Precise input jumps 1 distance unit, otherwise 10; VideoBackward uses the negatives.
			shortcutController.CheckInput(ShortcutActionType.VideoForward, precise => controller.ScenePositionController.JumpDistance(precise ? 1 : 10), burst: false);
			shortcutController.CheckInput(ShortcutActionType.VideoBackward, precise => controller.ScenePositionController.JumpDistance(precise ? -1 : -10), burst: false);

			shortcutController.CheckInput(ShortcutActionType.HistoryUndo, controller.Undo, burst: false);
			shortcutController.CheckInput(ShortcutActionType.HistoryRedo, controller.Redo, burst: false);

			// These shortcuts walk width points only, while
			// JumpToPreviousKeyframe/JumpToNextKeyframe walk AllPoints.
			shortcutController.CheckInput(ShortcutActionType.LanePreviousKey, () => controller.LaneWidthController.AllPoints.JumpToPoint(controller.LaneWidthController.WidthPoints.GetPreviousPoint()), burst: false);
			shortcutController.CheckInput(ShortcutActionType.LaneNextKey, () => controller.LaneWidthController.AllPoints.JumpToPoint(controller.LaneWidthController.WidthPoints.GetNextPoint()), burst: false);

			// MoveLeft and MoveRight shift the lane sideways by 0.1 and keep the total width;
			// Scale and Descale change both sides by 0.1 at once.
			shortcutController.CheckInput(ShortcutActionType.LaneKeyMoveLeft, () => MoveWidthRelative(0.1f, -0.1f));
			shortcutController.CheckInput(ShortcutActionType.LaneKeyMoveRight, () => MoveWidthRelative(-0.1f, 0.1f));
			shortcutController.CheckInput(ShortcutActionType.LaneKeyScale, () => MoveWidthRelative(0.1f, 0.1f));
			shortcutController.CheckInput(ShortcutActionType.LaneKeyDescale, () => MoveWidthRelative(-0.1f, -0.1f));
			shortcutController.CheckInput(ShortcutActionType.LaneKeyCreate, () => ToggleWidthKeyFrame(controller.TimelineCursorDistance), burst: false);


			// Each key branch returns, so at most one of these actions runs per call, in the order
			// checked.
			if (ScreenInput.GetKeyDown(KeyCode.Delete) || ScreenInput.GetKeyDown(KeyCode.Backspace))
			{
				controller.LaneWidthController.AllPoints.RemoveSelectedPoints();
				return;
			}

			if (ScreenInput.GetKeyDown(KeyCode.Escape))
			{
				controller.LaneWidthController.AllPoints.SelectPoints();
				return;
			}

			// The Ctrl+C check comes before the plain C branch, so copy is handled and returns
			// before the keyframe toggle is reached.
			if (ScreenInput.GetCtrlKeyDown(KeyCode.C))
			{
				controller.LaneWidthController.AllPoints.CopySelectionToClipboard();
				return;
			}

			if (ScreenInput.GetCtrlKeyDown(KeyCode.V))
			{
				controller.LaneWidthController.AllPoints.PasteFromClipboard(controller.TimelineCursorDistance);
				return;
			}

			if (ScreenInput.GetCtrlKeyDown(KeyCode.X))
			{
				// Cut is a copy followed by removal of the selected points.
				controller.LaneWidthController.AllPoints.CopySelectionToClipboard();
				controller.LaneWidthController.AllPoints.RemoveSelectedPoints();
				return;
			}

			if (ScreenInput.GetKeyDown(KeyCode.C))
			{
				ToggleWidthKeyFrame(controller.TimelineCursorDistance);
				return;
			}

			if (ScreenInput.GetKeyDown(KeyCode.M))
			{
				controller.LaneWidthController.SwitchChunkMeshesEnabled();
				return;
			}

			if (ScreenInput.GetKeyDown(KeyCode.N))
			{
				controller.LaneWidthController.SwitchTrajectoryMode();
				return;
			}

			if (ScreenInput.GetKeyDown(KeyCode.S))
			{
				controller.LaneWidthController.SwitchTrajectorySmoothingEnabled();
				return;
			}

			if (ScreenInput.GetKeyDown(KeyCode.B))
			{
				controller.LaneWidthController.BuildRoute();
				return;
			}

			if (ScreenInput.GetKeyDown(KeyCode.D))
			{
				controller.LaneWidthController.SwitchDebugLinesEnabled();
				return;
			}
		}

		protected override void JumpToPreviousKeyframe()
		{
			controller.LaneWidthController.AllPoints.JumpToPoint(controller.LaneWidthController.AllPoints.GetPreviousPoint());
		}

		protected override void JumpToNextKeyframe()
		{
			controller.LaneWidthController.AllPoints.JumpToPoint(controller.LaneWidthController.AllPoints.GetNextPoint());
		}

		protected override void ToggleKeyframe()
		{
			// The shared toggle only removes whatever points are at the cursor distance; it adds
			// nothing, unlike the C key and LaneKeyCreate.
			controller.LaneWidthController.AllPoints.RemovePointsAt(controller.TimelineCursorDistance);
		}
	}
}
