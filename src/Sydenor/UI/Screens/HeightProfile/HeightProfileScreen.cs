/*
 * Draws the route's edited height profile, and any additional altitude profiles, as lines over the
 * timeline, and turns pointer gestures on that graph into selections, range choices and tool edits
 * through HeightProfileScreenController. LoadViews builds the graph element, wires the pointer
 * manipulator and cursor callbacks, then asks the controller to reload. Until the controller has
 * both ModifiedPoints and AdditionalAltitudes, IsLoaded is false and most handlers return early.
 * UpdateKeyframes recomputes the shared DrawingRangeData and requests a repaint, and DrawProfiles,
 * PickPoint and AltitudeFromY all map between distances, altitudes and pixels through that range.
 * A left press inside controller.Roi starts a tool edit, and a press outside it starts a new Roi
 * selection; the drag end closes whichever one began.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sydenor.Backend.AR.Model;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Elements.Templates;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Screens.Common.Timeline;
using Sydenor.UI.Screens.HeightProfile.Widgets;
using Sydenor.UI.Shortcuts;
using SydenorLib.Utils.Threading;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.HeightProfile
{
    public class HeightProfileScreen : EditRouteScreenBase
    {
        // Pixels: how near the pointer must be to a point to pick it, and to the route ends to count as "at the end".
        private const float PickRadius = 15f;
        /// <summary>
        /// Pixels left free above and below the profiles; UpdateRange insets DrawRect by this
        /// amount at the top and at the bottom.
        /// </summary>
        private const float VerticalMargin = 10f;
        /// <summary>
        /// Window size passed to controller.Smooth on every drag step of the Smooth tool.
        /// </summary>
        private const int SmoothWindowSize = 3;
        /// <summary>
        /// Tool strength per pixel of vertical drag. UI Toolkit y grows downward, so a 10-pixel
        /// upward move has delta.y = -10 and gives step = 10 * 0.01 = 0.1.
        /// </summary>
        private const float DragStep = 0.01f;

        [SerializeField] private ColorPalette profileColorPalette;

        /// <summary>
        /// The visible window of the graph: the distance and altitude bounds plus the pixel
        /// rectangle they map onto. UpdateRange writes it, and the drawing and picking methods read
        /// it.
        /// </summary>
        public class DrawingRangeData
        {
            public float MinDistance { get; set; }
            public float MaxDistance { get; set; }
            public float MinAltitude { get; set; }
            public float MaxAltitude { get; set; }
            public Rect DrawRect { get; set; }

            /// <summary>
            /// Not clamped, so a fraction of 0 gives xMin and 1 gives xMax. With xMin 20 and width
            /// 400, a fraction of 0.25 gives 120.
            /// </summary>
            public float XFromFraction(float fraction) => DrawRect.xMin + fraction * DrawRect.width;

            // The lowest altitude lies on the bottom edge of DrawRect, the highest on its top edge.
            public float YFromAltitudeFromZero(float altitude)
            {
                // With altitudes 100 to 200 and DrawRect y from 10 to 110, altitude 150 gives 110
                // - 0.5 * 100 = 60. A range of zero or less puts every point on the bottom edge
                // instead of dividing by zero.
                var range = MaxAltitude - MinAltitude;
                return range > 0f ? DrawRect.yMax - (altitude - MinAltitude) / range * DrawRect.height : DrawRect.yMax;
            }
        }

        /// <summary>
        /// One shared instance. When UpdateRange finds no altitudes, it keeps the altitude bounds
        /// from the previous call.
        /// </summary>
        private readonly DrawingRangeData range = new DrawingRangeData();
        /// <summary>
        /// List items keyed by profile name, so UpdateKeyframes can sync their checkboxes without
        /// rebuilding the list.
        /// </summary>
        private readonly Dictionary<string, ProfileListItem> profileItems = new Dictionary<string, ProfileListItem>();

        private HeightProfileScreenController controller;
        private ToolSelector toolSelector;
        private VisualElement profileGraph;
        private AdvancedCapturingPointerManipulator graphManipulator;
        private ScrollView profileList;
        private Button importProfileButton;

        /// <summary>
        /// Set on a left press: true when the press falls inside controller.Roi, so the drag edits
        /// points instead of choosing a new range.
        /// </summary>
        private bool toolDrag;
        /// <summary>
        /// Nearest edited point to the press, and the target of the Move and Clamp tools for the
        /// whole drag.
        /// </summary>
        private int dragPointIndex;
        /// <summary>
        /// Distance at the press, used as the fixed end of a new Roi range.
        /// </summary>
        private float dragDistance;
        /// <summary>
        /// Running sum of drag steps; its sign tells the tool analytics whether the net drag went
        /// down.
        /// </summary>
        private float dragAmount;

        public override ScreenStep CurrentStep => ScreenStep.HeightProfile;

        private bool IsLoaded => controller?.ModifiedPoints != null && controller.AdditionalAltitudes != null;

        protected override void Initialize()
        {
            base.Initialize();
            // Stores the same controller in the base class field and in the typed field this
            // screen uses.
            baseController = controller = new HeightProfileScreenController(this);
        }

        protected override void LoadViews()
        {
            base.LoadViews();

            toolSelector = new ToolSelector(root.Q("ToolSelector"), controller);
            toolSelector.ResetAllClicked += controller.ResetRoute;

            profileList = root.Q<ScrollView>("ProfileList");
            importProfileButton = root.Q<Button>("ImportProfileButton");
            importProfileButton.clicked += ImportProfile;

            // Absolutely positioned and stretched over the whole timelineView, so it overlays the
            // timeline without taking layout space. DrawProfiles runs on every repaint.
            profileGraph = new VisualElement { name = "HeightProfileGraph" };
            profileGraph.style.position = Position.Absolute;
            profileGraph.style.left = 0;
            profileGraph.style.top = 0;
            profileGraph.style.right = 0;
            profileGraph.style.bottom = 0;
            profileGraph.generateVisualContent += DrawProfiles;
            timelineView.Add(profileGraph);

            // Hovering moves the ghost cursor, and leaving the graph hides it.
            graphManipulator = new AdvancedCapturingPointerManipulator
            {
                OnDown = OnGraphDown,
                OnDrag = OnGraphDrag,
                OnDragEnd = OnGraphDragEnd,
                OnClick = OnGraphClick,
                OnDoubleClick = OnGraphDoubleClick,
                OnHover = OnGraphHover,
                OnLeave = () => timelineGhostCursor.Hidden = true,
            };
            profileGraph.AddManipulator(graphManipulator);

            // Both cursors read heights and point indexes from the edited profile. Before loading,
            // they get 0.
            timelineCursor.HeightFromDistance = HeightAt;
            timelineGhostCursor.HeightFromDistance = HeightAt;
            timelineCursor.PointFromDistance = PointAt;
            timelineGhostCursor.PointFromDistance = PointAt;

            ShowFullScreenLoading();
            // The controller reports progress through UpdateProgress while it reloads.
            controller.OnScreenReloaded(UpdateProgress);
        }

        public void RefreshTools()
        {
            if (!IsLoaded)
            {
                return;
            }

            // Ignored until loaded, because the tools and the list read controller data.
            toolSelector.RefreshTools();
            RefreshProfileList();
        }

        public override void UpdateKeyframes()
        {
            if (!IsLoaded)
            {
                return;
            }

            // Names that are no longer in AdditionalAltitudes are skipped, and their items keep
            // their old state.
            foreach (var item in profileItems)
            {
                if (controller.AdditionalAltitudes.TryGetValue(item.Key, out var profile))
                {
                    item.Value.Checked = profile.visible;
                }
            }

            // While a tool drags a point, the altitude scale stays fixed so that the pointer keeps its meaning.
            if (!toolDrag)
            {
                UpdateRange();
            }

            // Requests a new DrawProfiles pass with the current range.
            profileGraph.MarkDirtyRepaint();
        }

        /// <summary>
        /// Compares pixel positions, so the 15-pixel threshold follows the zoom. If the start is at
        /// pixel 40 and the distance is at pixel 50, then 10 &lt; 15 and the result is true.
        /// Distances left of the start give a negative difference and also count. First() needs at
        /// least one point.
        /// </summary>
        public bool IsCloseToStart(float distance) =>
            DistanceOnTimeline(distance) - DistanceOnTimeline(controller.ModifiedPoints.ProfilePointData.First().Distance) < PickRadius;

        /// <summary>
        /// Mirrors IsCloseToStart against the last point, so any distance right of the end counts
        /// as close.
        /// </summary>
        public bool IsCloseToEnd(float distance) =>
            DistanceOnTimeline(controller.ModifiedPoints.ProfilePointData.Last().Distance) - DistanceOnTimeline(distance) < PickRadius;

        // Local x position of a route distance on the timeline, in pixels (not clamped to the visible part).
        public float DistanceOnTimeline(float distance) => timelineRuler.LocalPositionFromDistance(distance, false);

        public Color GetProfileColor(int index, float alpha)
        {
            var colors = profileColorPalette.Colors;
            // The double modulo keeps negative indexes in range. With 4 colors, index -1 gives (-1
            // % 4 + 4) % 4 = 3. The palette needs at least one color. Color is a struct, so
            // setting alpha leaves the palette unchanged.
            var color = colors[(index % colors.Length + colors.Length) % colors.Length];
            color.a = alpha;
            return color;
        }

        protected override void UpdateToolbox()
        {
        }

        protected override void GlobalKeyHandling()
        {
            base.GlobalKeyHandling();

            var shortcut = ShortcutController.Instance;
            // Jumps 1 distance unit in precise mode and 10 otherwise.
            shortcut.CheckInput(ShortcutActionType.VideoPlayToggle, () => { controller.ScenePositionController.TogglePlay(); });
            shortcut.CheckInput(ShortcutActionType.VideoForward,
                precise => { controller.ScenePositionController.JumpDistance(precise ? 1.0f : 10.0f); });
            shortcut.CheckInput(ShortcutActionType.VideoBackward,
                precise => { controller.ScenePositionController.JumpDistance(precise ? -1.0f : -10.0f); });
            shortcut.CheckInput(ShortcutActionType.HistoryUndo, controller.Undo);
            shortcut.CheckInput(ShortcutActionType.HistoryRedo, controller.Redo);
        }

        #region Keyframe events
        // The keyframes of this screen are the selected profile points.
        protected override void JumpToPreviousKeyframe()
        {
            var cursor = controller.TimelineCursorDistance;
            // The 0.5 margin skips the point the cursor already sits on. With the cursor at 100, a
            // point at 99.7 is skipped and one at 99.4 is chosen.
            var previous = controller.GetSelectedPoints().Where(x => x.Item1.Distance < cursor - 0.5f)
                .OrderByDescending(x => x.Item1.Distance).ToList();
            if (previous.Count > 0)
            {
                SeekTo(previous[0].Item1.Distance);
            }
        }

        protected override void JumpToNextKeyframe()
        {
            var cursor = controller.TimelineCursorDistance;
            // Same margin as the backward jump, searching forward.
            var next = controller.GetSelectedPoints().Where(x => x.Item1.Distance > cursor + 0.5f)
                .OrderBy(x => x.Item1.Distance).ToList();
            if (next.Count > 0)
            {
                SeekTo(next[0].Item1.Distance);
            }
        }

        protected override void ToggleKeyframe()
        {
            if (!IsLoaded)
            {
                return;
            }

            // Flips the selection of the point nearest the cursor.
            var index = controller.ModifiedPoints.GetNearestPoint(controller.TimelineCursorDistance).index;
            controller.AddPointToSelection(index, !IsSelected(index));
        }
        #endregion

        private void SeekTo(float distance)
        {
            // Subtracts controller.TimelineCursorOffset before seeking. A distance of 500 with an
            // offset of 20 seeks to 480.
            controller.ScenePositionController.SeekDistance(distance - controller.TimelineCursorOffset);
        }

        /// <summary>
        /// Linear scan of the selection; Item2 is the point index.
        /// </summary>
        private bool IsSelected(int index) => controller.GetSelectedPoints().Any(x => x.Item2 == index);

        private float HeightAt(float distance) => IsLoaded ? controller.ModifiedPoints.GetInterpolatedPoint(distance).Altitude : 0f;

        private int PointAt(float distance) => IsLoaded ? controller.ModifiedPoints.GetNearestPoint(distance).index : 0;

        /// <summary>
        /// Rebuilds the list from scratch. Both this loop and DrawProfiles take colors by position
        /// in AdditionalAltitudes.Keys, so an item and its line share a color while the key order
        /// stays the same.
        /// </summary>
        private void RefreshProfileList()
        {
            profileList.Clear();
            profileItems.Clear();
            var names = controller.AdditionalAltitudes.Keys.ToArray();
            for (var i = 0; i < names.Length; i++)
            {
                var name = names[i];
                var profile = controller.AdditionalAltitudes[name];
                var item = Template.Create<ProfileListItem>();
                item.Text = name;
                item.Checked = profile.visible;
                item.Color = GetProfileColor(i, 1f);
                item.ShowRemove = profile.profileHelper.Removable;
                // name is declared inside the loop, so each callback captures its own profile
                // name.
                item.CheckboxClicked = visible => controller.SetVisibility(name, visible);
                item.RemoveClicked = () =>
                {
                    // Removing a profile rebuilds the list and recomputes the range and the graph.
                    controller.RemoveGpsProfile(name);
                    RefreshTools();
                    UpdateKeyframes();
                };
                profileList.Add(item);
                profileItems[name] = item;
            }
        }

        private void ImportProfile()
        {
            if (!IsLoaded)
            {
                return;
            }

            // A null or empty answer means the dialog was cancelled. Only the first chosen path is
            // imported.
            var paths = OpenFileDialog.GetOpenExtractGpxFileDialog(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            if (paths == null || paths.Length == 0)
            {
                return;
            }

            var result = controller.ImportGpsProfile(paths[0], out _, out var name);
            if (result == HeightProfileScreenController.GpsImportResult.Success)
            {
                RefreshTools();
                return;
            }

            // CannotImportFile shows a generic message with the file name. Any other failure
            // builds the key from "heightProfileImportError" followed by the enum member's name.
            var text = result == HeightProfileScreenController.GpsImportResult.CannotImportFile
                ? I18n.Ugc.Get("importDialogImportErrorGeneric", Path.GetFileName(paths[0]))
                : I18n.Ugc.Get("heightProfileImportError" + result, name);
            ShowDialog(SimpleDialog.Create(I18n.Ugc.Get("importDialogImportErrorTitle"), text,
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral,
                    I18n.Ugc.Get("importDialogImportErrorButton"), HideDialog)));
        }

        // Edited points lose their Visible flag (the controller makes new points), so only the other profiles use it.
        private IEnumerable<SimplifiedGpsDataPoint> VisiblePoints(float from, float to)
        {
            return controller.AdditionalAltitudes.Values.Where(x => x.visible)
                .SelectMany(x => x.profileHelper.GetPoints(from, to).Where(p => p.Visible))
                .Concat(controller.ModifiedPoints.GetPoints(from, to));
        }

        private void UpdateRange()
        {
            // The drawing rectangle is inset by SideOffset left and right and by VerticalMargin
            // top and bottom, and is kept at least 1 pixel in each direction so later divisions by
            // its size stay finite.
            var rect = profileGraph.contentRect;
            range.MinDistance = timelineRuler.DistanceLeft;
            range.MaxDistance = timelineRuler.DistanceRight;
            range.DrawRect = new Rect(TimelineDistanceRuler.SideOffset, VerticalMargin,
                Mathf.Max(1f, rect.width - 2 * TimelineDistanceRuler.SideOffset),
                Mathf.Max(1f, rect.height - 2 * VerticalMargin));

            var altitudes = VisiblePoints(range.MinDistance, range.MaxDistance).Select(x => x.Altitude).ToList();
            if (altitudes.Count == 0)
            {
                return;
            }

            var min = altitudes.Min();
            var max = altitudes.Max();
            // Pads the visible altitudes by 10%, with at least 1. Altitudes 100 to 150 give bounds
            // 95 to 155, and a flat 100 gives 99 to 101.
            var margin = Mathf.Max(1f, (max - min) * 0.1f);
            range.MinAltitude = min - margin;
            range.MaxAltitude = max + margin;
        }

        private float XFromDistance(float distance)
        {
            // With the range 1000 to 2000, distance 1500 gives fraction 0.5. A zero span puts
            // everything on the left edge.
            var span = range.MaxDistance - range.MinDistance;
            return range.XFromFraction(span > 0f ? (distance - range.MinDistance) / span : 0f);
        }

        private float AltitudeFromY(float y)
        {
            var rect = range.DrawRect;
            // Inverse of YFromAltitudeFromZero: with the earlier example, y = 60 gives 150. The
            // result is not clamped, so pointers above or below DrawRect give altitudes outside
            // the bounds.
            return range.MinAltitude + (rect.yMax - y) / rect.height * (range.MaxAltitude - range.MinAltitude);
        }

        private void DrawProfiles(MeshGenerationContext mgc)
        {
            if (!IsLoaded)
            {
                return;
            }

            var painter = mgc.painter2D;
            var rect = range.DrawRect;
            // One point per pixel column of the drawing width, with at least 2, passed to
            // GetPoints along with the distance range.
            var maxPoints = Mathf.Max(2, (int)rect.width);

            // Painted first, so the lines and markers draw on top of the shaded Roi band, which is
            // clipped to DrawRect horizontally.
            if (controller.Roi.Valid)
            {
                var left = Mathf.Max(rect.xMin, XFromDistance(controller.Roi.Left));
                var right = Mathf.Min(rect.xMax, XFromDistance(controller.Roi.Right));
                painter.fillColor = new Color(1f, 1f, 1f, 0.1f);
                painter.BeginPath();
                painter.MoveTo(new Vector2(left, rect.yMin));
                painter.LineTo(new Vector2(right, rect.yMin));
                painter.LineTo(new Vector2(right, rect.yMax));
                painter.LineTo(new Vector2(left, rect.yMax));
                painter.ClosePath();
                painter.Fill();
            }

            var names = controller.AdditionalAltitudes.Keys.ToArray();
            for (var i = 0; i < names.Length; i++)
            {
                var profile = controller.AdditionalAltitudes[names[i]];
                if (profile.visible)
                {
                    // The clamp tool's target profile is drawn opaque, and the others at 0.6
                    // alpha.
                    DrawLine(painter, profile.profileHelper.GetPoints(range.MinDistance, range.MaxDistance, maxPoints),
                        GetProfileColor(i, names[i] == controller.CurrentClampToolTarget ? 1f : 0.6f), 2f, true);
                }
            }

            // The edited profile is drawn after the other profiles, so it stays on top. It is
            // never broken on hidden points.
            DrawLine(painter, controller.ModifiedPoints.GetPoints(range.MinDistance, range.MaxDistance, maxPoints), Color.white, 3f, false);

            foreach (var (point, _, locked) in controller.GetSelectedPoints())
            {
                // Selected points outside the visible distances get no marker.
                if (point.Distance < range.MinDistance || point.Distance > range.MaxDistance)
                {
                    continue;
                }

                var x = XFromDistance(point.Distance);
                var y = range.YFromAltitudeFromZero(point.Altitude);
                // Locked points get a 12-pixel orange square, and other selected points an 8-pixel
                // white square.
                var size = locked ? 6f : 4f;
                painter.fillColor = locked ? new Color(1f, 0.5f, 0f) : Color.white;
                painter.BeginPath();
                painter.MoveTo(new Vector2(x - size, y - size));
                painter.LineTo(new Vector2(x + size, y - size));
                painter.LineTo(new Vector2(x + size, y + size));
                painter.LineTo(new Vector2(x - size, y + size));
                painter.ClosePath();
                painter.Fill();
            }
        }

        // Points outside a profile's data (not Visible) break its line.
        private void DrawLine(Painter2D painter, List<SimplifiedGpsDataPoint> points, Color color, float width, bool breakOnHidden)
        {
            // Everything goes into one path that is stroked once. A MoveTo after a hidden point
            // starts a new subpath, so the gap is not bridged.
            painter.strokeColor = color;
            painter.lineWidth = width;
            painter.BeginPath();
            var drawing = false;
            foreach (var point in points)
            {
                var position = new Vector2(XFromDistance(point.Distance), range.YFromAltitudeFromZero(point.Altitude));
                if (breakOnHidden && !point.Visible)
                {
                    drawing = false;
                    continue;
                }

                if (drawing)
                {
                    painter.LineTo(position);
                }
                else
                {
                    painter.MoveTo(position);
                }

                drawing = true;
            }

            painter.Stroke();
        }

        // The nearest point of the edited profile within PickRadius pixels of the pointer, or -1.
        private int PickPoint(Vector2 position)
        {
            // First finds the nearest point along the route from the pointer's x, then checks the
            // 2D pixel distance. dx 9 and dy 12 give 225, exactly PickRadius squared, which still
            // picks the point.
            var (point, index) = controller.ModifiedPoints.GetNearestPoint(timelineRuler.DistanceFromLocalPosition(position.x));
            var dx = XFromDistance(point.Distance) - position.x;
            var dy = range.YFromAltitudeFromZero(point.Altitude) - position.y;
            return dx * dx + dy * dy <= PickRadius * PickRadius ? index : -1;
        }

        private void OnGraphHover(Vector2 position)
        {
            if (IsLoaded)
            {
                // Forwards the hovered distance to OnTimelineCursorMove with true.
                OnTimelineCursorMove(timelineRuler.DistanceFromLocalPosition(position.x), true);
            }
        }

        private void OnGraphDown(Vector2 position, MouseButton button)
        {
            if (!IsLoaded || button != MouseButton.LeftMouse)
            {
                return;
            }

            dragDistance = timelineRuler.DistanceFromLocalPosition(position.x);
            dragPointIndex = controller.ModifiedPoints.GetNearestPoint(dragDistance).index;
            dragAmount = 0f;
            // A press inside controller.Roi starts a tool drag; a press outside starts choosing a
            // new range.
            toolDrag = controller.Roi.IsInRange(dragDistance);
        }

        private void OnGraphDrag(Vector2 position, Vector2 delta, MouseButton button)
        {
            // Right-drag pans the ruler even before loading.
            if (button == MouseButton.RightMouse)
            {
                timelineRuler.Pan(delta.x);
                return;
            }

            // Only acts once graphManipulator reports IsDragging, so a click does not edit.
            if (!IsLoaded || button != MouseButton.LeftMouse || !graphManipulator.IsDragging)
            {
                return;
            }

            if (!toolDrag)
            {
                // Stretches the range from the press distance to the pointer. UpdateKeyframes also
                // rescales altitudes, because toolDrag is false.
                controller.Roi.Set(dragDistance, timelineRuler.DistanceFromLocalPosition(position.x));
                UpdateKeyframes();
                return;
            }

            // Dragging up strengthens a tool, dragging down weakens or reverses it.
            var step = -delta.y * DragStep;
            dragAmount += step;
            switch (toolSelector.SelectedTool)
            {
                case ToolSelector.Tool.MoveSmooth:
                    controller.Move(dragPointIndex, AltitudeFromY(position.y), 1f);
                    break;
                case ToolSelector.Tool.MoveHard:
                    controller.Move(dragPointIndex, AltitudeFromY(position.y), 0.2f);
                    break;
                case ToolSelector.Tool.Flatten:
                    controller.Flatten(step);
                    break;
                case ToolSelector.Tool.Clamp:
                    controller.Clamp(step, dragPointIndex, 1f);
                    break;
                case ToolSelector.Tool.Smooth:
                    controller.Smooth(SmoothWindowSize, step);
                    break;
            }
        }

        private void OnGraphDragEnd(Vector2 position, MouseButton button)
        {
            if (!IsLoaded || button != MouseButton.LeftMouse)
            {
                return;
            }

            if (!toolDrag)
            {
                controller.Analytics.SendHeightProfileSelectInteractionEventAsync().AsyncCall();
                return;
            }

            // Cleared before UpdateKeyframes below, so that call recomputes the altitude scale
            // that stayed fixed during the drag.
            toolDrag = false;
            if (toolSelector.SelectedTool == ToolSelector.Tool.Smooth)
            {
                controller.ResetSmoothRevertHistory();
            }

            // Closes the edit in the controller before the analytics call and the redraw.
            controller.EndPointManipulation();
            // Reports the tool name and whether the net drag went downward.
            controller.Analytics.SendHeightProfileToolInteractionEventAsync(toolSelector.SelectedTool.ToString(), dragAmount < 0f).AsyncCall();
            UpdateKeyframes();
        }

        // A click on a point selects or deselects it; elsewhere it moves the video there and drops the range.
        private void OnGraphClick(Vector2 position, MouseButton button)
        {
            // Cleared even for ignored clicks, because the press before the click may have set it.
            toolDrag = false;
            if (!IsLoaded || button != MouseButton.LeftMouse)
            {
                return;
            }

            var index = PickPoint(position);
            if (index >= 0)
            {
                controller.AddPointToSelection(index, !IsSelected(index));
                return;
            }

            // Off a point, the click drops the Roi range and seeks to the clicked distance.
            controller.Roi.Reset();
            SeekTo(timelineRuler.DistanceFromLocalPosition(position.x));
            UpdateKeyframes();
        }

        // A double click locks a point: locked points split the flatten tool and stop the falloff of the move tools.
        private void OnGraphDoubleClick(Vector2 position, MouseButton button)
        {
            if (!IsLoaded || button != MouseButton.LeftMouse)
            {
                return;
            }

            var index = PickPoint(position);
            if (index >= 0)
            {
                // Nothing happens when the double click is not on a point.
                controller.AddPointToSelection(index, true, true);
                controller.Analytics.SendHeightProfileLockPositionInteractionEventAsync(true).AsyncCall();
            }
        }
    }
}
