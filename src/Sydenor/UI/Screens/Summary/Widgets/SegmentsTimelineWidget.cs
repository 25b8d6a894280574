/*
 * Draws the summary timeline: segment bars, climbing-widget candidate areas and a clipped,
 * grade-coloured height profile, all placed by the shared TimelineDistanceRuler. Segment bars
 * follow ARSegmentsController events. They are added to one child container and redrawn by
 * UpdateSegmentDrawing, which then reorders the container so the longest segments come first.
 * Candidate mode marks the areas of one segment type as selectable; choosing one raises
 * CandidateChosen, temporarily hides that area and leaves candidate mode. The height profile is
 * painted in the view's generateVisualContent callback from range data refreshed by
 * UpdateHeightProfile, and a 16 ms timer triggers repaints when the point provider's flag is set.
 * Init loads the elements and subscribes to the controller events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Utils;
using Sydenor.Backend.Segments;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common.Timeline;
using Sydenor.UI.Screens.HeightProfile;
using UnityEngine;
using UnityEngine.UIElements;
using SydenorLib.Analytics;
using SydenorLib.Logging;
using SydenorLib.Utils;

namespace Sydenor.UI.Screens.Summary.Widgets
{
    public partial class SegmentsTimelineWidget
    {
        /// <summary>
        /// Top and bottom inset, in pixels, of the height profile drawing rect inside the timeline
        /// view.
        /// </summary>
        public const float VerticalMargin = 10f;

        /// <summary>
        /// Raised with the data of a candidate area the user picked while candidate mode was on.
        /// </summary>
        public System.Action<Sydenor.Backend.Segments.SegmentData>? CandidateChosen;

        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();

        private static ARSegmentsController SegmentsController => ARSegmentsController.Instance;

        private readonly VisualElement timelineView;
        /// <summary>
        /// Candidate areas for climbing widgets; they are shown only while showClimbWidgetAreas is
        /// set and are drawn without validation.
        /// </summary>
        private readonly List<SegmentTimeline> climbingWidgetsAreas = new List<SegmentTimeline>();
        /// <summary>
        /// Timelines of the segments that exist in the controller, kept in step by the SegmentAdded
        /// and SegmentRemoved handlers.
        /// </summary>
        private readonly List<SegmentTimeline> segments = new List<SegmentTimeline>();
        private readonly TimelineDistanceRuler timelineRuler;
        /// <summary>
        /// Created by the first UpdateHeightProfile; while it is null, DrawHeightProfile paints
        /// nothing.
        /// </summary>
        private HeightProfileScreen.DrawingRangeData? drawingRangeData;
        private bool showClimbWidgetAreas;
        private bool showHeightProfile;
        /// <summary>
        /// Child of timelineView that holds every timeline element, so ReorderByWidth only moves
        /// these elements.
        /// </summary>
        private readonly VisualElement container;

        public SegmentsTimelineWidget(VisualElement timelineView, TimelineDistanceRuler timelineRuler)
        {
            this.timelineView = timelineView;
            this.timelineRuler = timelineRuler;
            // Runs OnScheduler every 16 ms; the profile itself is painted only through the
            // generateVisualContent callback.
            timelineView.schedule.Execute(OnScheduler).Every(16);
            timelineView.generateVisualContent += DrawHeightProfile;
            container = new VisualElement() {name = "SegmentsTimelineWidget"};
            timelineView.Add(container);
        }

        public void Init()
        {
            // Existing elements are loaded before subscribing, and OnSegmentAdded skips data
            // already present, so a segment is not given two timelines.
            LoadSegments();
            LoadClimbingWidgets();
            SegmentsController.SegmentAdded += OnSegmentAdded;
            SegmentsController.SegmentRemoved += OnSegmentRemoved;
            SegmentsController.SegmentChanged += OnSegmentChanged;
            // Any update of the climb areas reloads them completely.
            SegmentsController.ClimbWidgetAreasUpdated += LoadClimbingWidgets;
        }

        public void ShowClimbingWidgets(bool show)
        {
            showClimbWidgetAreas = show;
            // Setting display hides the areas at once; a redraw happens only when they are shown.
            UpdateClimbWidgetAreas();
        }

        public void ShowHeightProfile(bool show)
        {
            showHeightProfile = show;
            // Refreshes the range data only; DrawHeightProfile reads the flag when the view
            // repaints.
            UpdateHeightProfile();
        }

        public void ToggleCandidateMode(bool enable, SegmentType type)
        {
            // Only areas of the given type change state; enabling Climb, for example, leaves areas
            // of other types untouched.
            climbingWidgetsAreas
                .Where(element => element.Data.Type == type)
                .ForEach(element => { element.IsCandidate = enable; });

            UpdateSegments();
            UpdateClimbWidgetAreas();
        }

        public void UpdateDrawing()
        {
            // Guard for a missing view; otherwise segments, areas and the profile range are all
            // refreshed against the current ruler.
            if (timelineView == null)
            {
                return;
            }

            UpdateSegments();
            UpdateClimbWidgetAreas();
            UpdateHeightProfile();
        }

        private void OnCandidateChosen(SegmentData data, SegmentTimeline element)
        {
            // Clicks on areas that are not in candidate mode are ignored.
            if (!element.IsCandidate)
            {
                return;
            }

            CandidateChosen?.Invoke(data);
            // Only the chosen area is temporarily hidden; every other area has TempHide cleared.
            climbingWidgetsAreas.ForEach(s => { s.TempHide = s.Data == data; });
            // Leaves candidate mode for that type only, which also redraws segments and areas.
            ToggleCandidateMode(false, data.Type);
        }

        private void OnScheduler(TimerState a)
        {
            // Checked on every tick; returning early keeps the 16 ms timer from repainting unless
            // the flag is set.
            if (!HeightProfilePointProvider.ConsumeHighQualityRepaintFlag())
            {
                return;
            }

            // Repaints the profile and marks each segment and area graph dirty, so their graphs
            // are regenerated as well.
            timelineView.MarkDirtyRepaint();
            segments.ForEach(s => s.MarkGraphDirty());
            climbingWidgetsAreas.ForEach(s => s.MarkGraphDirty());
        }

        private void OnSegmentRemoved(SegmentData data)
        {
            // Unknown data is ignored, so a second removal event for the same segment has no
            // effect.
            var timeline = segments.FirstOrDefault(s => s.Data == data);
            if (timeline == null)
            {
                return;
            }

            RemoveInstance(timeline);

            // The matching candidate area, hidden while its segment existed, is shown again.
            var climbAreaTimeline = climbingWidgetsAreas.FirstOrDefault(s => s.Data == data);
            if (climbAreaTimeline != null)
            {
                climbAreaTimeline.TempHide = false;
            }

            UpdateSegments();
            UpdateClimbWidgetAreas();
        }

        private void OnSegmentChanged(SegmentData data)
        {
            UpdateSegments();
        }

        /// <summary>
        /// Drops the element from the list and disposes it.
        /// </summary>
        private void RemoveInstance(SegmentTimeline timeline)
        {
            segments.Remove(timeline);
            timeline.Dispose();
        }

        private void OnSegmentAdded(SegmentData data)
        {
            // Duplicate add events are ignored by comparing data references.
            var element = segments.FirstOrDefault(s => s.Data == data);
            if (element != null)
            {
                return;
            }

            segments.Add(CreateSegmentInstance(data));
            // Hides the candidate area that matches the new segment and unhides all others.
            climbingWidgetsAreas.ForEach(s => { s.TempHide = s.Data == data; });

            UpdateSegments();
        }

        private void UpdateSegments()
        {
            // Segments are redrawn with validation on, unlike candidate areas.
            UpdateSegmentDrawing(segments, true);
        }

        private void UpdateClimbWidgetAreas()
        {
            // Display is set on every area first, so hiding takes effect even though the redraw
            // below is skipped.
            climbingWidgetsAreas.ForEach(c => { c.SetDisplay(showClimbWidgetAreas); });

            if (!showClimbWidgetAreas)
            {
                return;
            }

            UpdateSegmentDrawing(climbingWidgetsAreas, validate: false);
        }

        private void UpdateHeightProfile()
        {
            // Without a height profile the range data keeps its last values, or stays null so
            // nothing is drawn.
            if (SegmentsController.HeightProfile == null)
            {
                Log.Warn("SegmentsController.HeightProfile is null, cannot update height profile drawing.");
                return;
            }

            var contentRect = timelineView.contentRect;
            // Created once and reused; altitude bounds come from the height profile and distance
            // bounds from the ruler's visible window.
            drawingRangeData ??= new HeightProfileScreen.DrawingRangeData();
            drawingRangeData.MinAltitude = SegmentsController.HeightProfile.MinAltitude;
            drawingRangeData.MaxAltitude = SegmentsController.HeightProfile.MaxAltitude;
            drawingRangeData.MinDistance = timelineRuler.DistanceLeft;
            drawingRangeData.MaxDistance = timelineRuler.DistanceRight;
            // Insets 35 px on the left and right and VerticalMargin at the top and bottom; e.g. a
            // 500×200 content rect gives a draw rect at (35, 10) sized 430×180.
            drawingRangeData.DrawRect = new Rect(35, VerticalMargin, contentRect.width - 35 - 35,
                contentRect.height - VerticalMargin - VerticalMargin);
            timelineView.MarkDirtyRepaint();
        }

        private void UpdateSegmentDrawing(List<SegmentTimeline> segments, bool validate)
        {
            foreach (var segment in segments)
            {
                // Contains checks whether the element is already a descendant of the view; new
                // elements go into the container.
                if (!timelineView.Contains(segment))
                {
                    container.Add(segment);
                }

                // Each element is redrawn against the ruler's distance window and the container's
                // height.
                segment.Redraw(timelineRuler, container.contentRect.height, validate);
            }

            // Runs after every redraw, so newly added elements land in the right order.
            ReorderByWidth();
        }

        private static SegmentTimeline CreateSegmentInstance(SegmentData data)
        {
            // Instantiates the timeline template and takes its first element with the segment
            // class, which is then bound to the data.
            var el = ScreensManager.SegmentTimelineAsset.Instantiate().Q<SegmentTimeline>(className: "segment");
            el.Init(data);
            return el;
        }

        private void DrawHeightProfile(MeshGenerationContext mgc)
        {
            // Nothing is painted while the profile is hidden or before UpdateHeightProfile has
            // created the range data.
            if (!showHeightProfile)
            {
                return;
            }

            if (drawingRangeData == null)
            {
                return;
            }

            var rect = mgc.visualElement.contentRect;
            var width = rect.width;
            var painter = mgc.painter2D;

            painter.lineJoin = LineJoin.Miter;
            painter.lineCap = LineCap.Butt;
            painter.lineWidth = 4;

            // Points cover the ruler's visible distance window, sampled for the element's width;
            // fewer than two cannot form a line.
            var points = HeightProfilePointProvider.GetPoints(timelineRuler.DistanceLeft, timelineRuler.DistanceRight, width);
            if (points == null || points.Count < 2)
            {
                return;
            }

            // Only the part of the profile between the controller's start and finish distances is
            // drawn; points outside are clipped.
            var startDistance = SegmentsController.StartDistance;
            var finishDistance = SegmentsController.FinishDistance;
            var minDistance = points.First().Distance;
            // Horizontal fractions are measured from the first returned point to the last one, not
            // from the ruler bounds.
            var totalDistance = points.Last().Distance - minDistance;
            // The first line's gradient starts from the flat-grade colour; Unity's Color * float
            // scales alpha too, so 0.5 dims the colour and halves its opacity.
            var previousColor = ARTrajectoryColorizer.GetColor(0f);
            previousColor *= 0.5f;

            for (int i = 1; i < points.Count; i++)
            {
                var prevPoint = points[i - 1];
                var nextPoint = points[i];

                // Lines that lie entirely before the start or after the finish are skipped.
                if (nextPoint.Distance < startDistance || prevPoint.Distance > finishDistance)
                {
                    continue;
                }

                var fromPoint = prevPoint;
                var toPoint = nextPoint;

                // A line crossing the start is cut there; e.g. prev at 90, next at 110 and start
                // at 100 give fraction 0.5 and the altitude halfway between the two points. A zero
                // span keeps the previous point's altitude.
                if (prevPoint.Distance < startDistance && nextPoint.Distance >= startDistance)
                {
                    var span = nextPoint.Distance - prevPoint.Distance;
                    var fraction = span > 0f ? (startDistance - prevPoint.Distance) / span : 0f;
                    fromPoint = new SimplifiedGpsDataPoint
                    {
                        Distance = startDistance,
                        Altitude = Mathf.Lerp(prevPoint.Altitude, nextPoint.Altitude, fraction)
                    };
                }

                // The same cut is made at the finish; a zero span uses the next point's altitude
                // (fraction 1).
                if (nextPoint.Distance > finishDistance && prevPoint.Distance <= finishDistance)
                {
                    var span = nextPoint.Distance - prevPoint.Distance;
                    var fraction = span > 0f ? (finishDistance - prevPoint.Distance) / span : 1f;
                    toPoint = new SimplifiedGpsDataPoint
                    {
                        Distance = finishDistance,
                        Altitude = Mathf.Lerp(prevPoint.Altitude, nextPoint.Altitude, fraction)
                    };
                }

                // Positions are fractions of totalDistance; e.g. minDistance 0, total 1000 and a
                // point at 250 give 0.25. A zero total pins the line to 0..1.
                var startX = totalDistance > 0f ? (fromPoint.Distance - minDistance) / totalDistance : 0f;
                var endX = totalDistance > 0f ? (toPoint.Distance - minDistance) / totalDistance : 1f;
                var screenX1 = drawingRangeData.XFromFraction(startX);
                var screenX2 = drawingRangeData.XFromFraction(endX);
                var screenY1 = drawingRangeData.YFromAltitudeFromZero(fromPoint.Altitude);
                var screenY2 = drawingRangeData.YFromAltitudeFromZero(toPoint.Altitude);

                var segmentLength = toPoint.Distance - fromPoint.Distance;
                // Lines shortened to zero by clipping are skipped, which also keeps the grade
                // division below from dividing by zero.
                if (Mathf.Approximately(segmentLength, 0f))
                {
                    continue;
                }

                // Colour comes from the grade in percent: a rise of 5 over a length of 100 gives
                // 5.
                var color = ARTrajectoryColorizer.GetColor((toPoint.Altitude - fromPoint.Altitude) / segmentLength * 100f);
                color *= 0.5f;
                painter.strokeColor = color;

                // The gradient runs from the previous line's colour to this one, so colour changes
                // blend across joins.
                painter.strokeGradient = new Gradient
                {
                    colorKeys = new[]
                    {
                        new GradientColorKey(previousColor, 0f),
                        new GradientColorKey(color, 1f)
                    }
                };

                painter.BeginPath();
                painter.MoveTo(new Vector2(screenX1, screenY1));
                painter.LineTo(new Vector2(screenX2, screenY2));
                painter.Stroke();

                // Only lines that are actually drawn update the colour carried into the next
                // gradient.
                previousColor = color;
            }
        }

        private void ReorderByWidth()
        {
            // Every child of the container is treated as a SegmentTimeline.
            var list = container.Children().Select(a => a as SegmentTimeline).ToList();
            if (list.Count == 0)
            {
                return;
            }
            // Elements are re-added to the parent of the first child, which is the container they
            // came from.
            var parent = list[0].parent;
            if (parent == null)
            {
                return;
            }

            var widgets = new List<SegmentTimeline>();
            var segments = new List<SegmentTimeline>();
            foreach (var element in list)
            {
                // Elements with the widget class keep their relative order and go before the
                // segments.
                if (element.ClassListContains("widget"))
                {
                    widgets.Add(element);
                }
                else
                {
                    segments.Add(element);
                }
            }

            // Segments are sorted longest first; e.g. lengths 300, 1200 and 800 are re-added as
            // 1200, 800, 300, so the shorter segments, added later, render above the longer ones.
            segments = segments.OrderByDescending(it => it.Data.Length).ToList();
            foreach (var timeline in list)
            {
                // All children are removed first, so each Add puts one back at the end in the new
                // order.
                parent.Remove(timeline);
            }

            foreach (var widget in widgets)
            {
                parent.Add(widget);
            }

            foreach (var segment in segments)
            {
                parent.Add(segment);
            }
        }
    }
}
