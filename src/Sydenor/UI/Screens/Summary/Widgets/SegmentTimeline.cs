/*
 * Draws one segment as a height-profile strip placed along a distance timeline. Init binds the
 * element to its SegmentData, finds the Graph, Icon and Tooltip children, hooks the graph's paint
 * callback and creates the validator. Redraw then positions and sizes the element from the ruler,
 * toggles CSS classes and tooltips, and fills DrawingRangeData. The next paint of the graph reads
 * that data, asks HeightProfilePointProvider for samples, builds the mesh and places the icon. So
 * Init must run before Redraw, and Redraw before a paint, or the range data is stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.Segments;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common.Timeline;
using Sydenor.UI.Screens.HeightProfile;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Summary.Widgets
{
    [UxmlElement]
    public partial class SegmentTimeline : VisualElement, IDisposable
    {
        /// <summary>
        /// Invoked with Data whenever a pointer is pressed on the tooltip overlay.
        /// </summary>
        public Action<SegmentData> Selected;

        private Color? color;
        
        // Minimal offset values to make icons look more smoothly
        private const float IconOffset = 10f;
        /// <summary>
        /// Added to every graph sample's Y so the profile starts a little lower than the icon's
        /// reference line (IconOffset).
        /// </summary>
        private const float ProfileOffset = 8f;

        private static ARSegmentsController Controller => ARSegmentsController.Instance;
        public SegmentData Data { get; private set; }
        
        public float StartDistance => Data.StartDistance;
        public float EndDistance => Data.EndDistance;
        /// <summary>
        /// Midpoint of the segment; for example, start 100 and end 300 give 200.
        /// </summary>
        public float SimpleDistance => (StartDistance + EndDistance) / 2;
        
        private SegmentValidator validator;
        private VisualElement zoomOutViewLine;
        private VisualElement icon, graph, tooltipOverlay;

        /// <summary>
        /// Uppercases the element name from the segment definition and adds a lowercased type
        /// class, for example "segment-type-" plus the lowercased definition name.
        /// </summary>
        public void Init(SegmentData data)
        {
            Data = data;
            SegmentDefinition segmentDefinition = ARSegmentsController.SegmentDefinitions[data.Type];
            name = segmentDefinition.Name.ToUpper();
            AddToClassList("segment-type-" + segmentDefinition.Name.ToLower());

            graph = this.Q<VisualElement>("Graph");
            icon = this.Q<VisualElement>("Icon");
            tooltipOverlay = this.Q<VisualElement>("Tooltip");
            tooltipOverlay.RegisterCallback<PointerDownEvent>(_ => Selected?.Invoke(Data));
            UIScreen.TooltipCreation(tooltipOverlay);
            // The mesh callback is set on the Graph child, so repainting the graph alone redraws
            // the profile without moving the element.
            graph.generateVisualContent = GenerateVisualContent;
            validator = new SegmentValidator(Data);
        }

        /// <summary>
        /// Only requests a repaint. DrawingRangeData keeps whatever the last Redraw stored.
        /// </summary>
        public void MarkGraphDirty()
        {
            graph.MarkDirtyRepaint();
        }

        public void Redraw(TimelineDistanceRuler timelineRuler, float height, bool validate = true)
        {
            // Clamped positions cut a partly off-screen segment at the ruler's edges. The
            // element's left and width come from these.
            var startX = timelineRuler.LocalPositionFromDistance(StartDistance, clamp: true);
            var endX = timelineRuler.LocalPositionFromDistance(EndDistance, clamp: true);
            
            // Returns early when the segment lies wholly outside the visible distance window or
            // TempHide is set. DrawingRangeData then keeps its previous values.
            if (StartDistance > timelineRuler.DistanceRight || EndDistance < timelineRuler.DistanceLeft || TempHide)
            {
                this.SetDisplay(false);
                return;
            }
            
            this.SetDisplay(true);
            graph.MarkDirtyRepaint();

            // Add a class when segment is too small
            var isZoomedOut = 
                    timelineRuler.LocalPositionFromDistance(EndDistance, clamp: false) -
                    timelineRuler.LocalPositionFromDistance(StartDistance, clamp: false) < 20f;
            // Unclamped positions give the true on-screen span. For example, x 100 to x 115 is 15
            // px, under 20, so the "zoomed-out" class is set.
            this.SetClass("zoomed-out", isZoomedOut);
            // Cancel the y-coordinates offset in zoomed-out mode to fully cover scalebar
            if (isZoomedOut)
            {
                icon.style.top = StyleKeyword.Null;
            }

            // Update the marker if the segment is not valid
            if (validate)
            {
                // With validate false, the "invalid" class keeps its earlier state, and
                // UpdateTooltips treats the segment as valid.
                validator.Validate();
                this.SetClass("invalid", !validator.IsValid);
            }
            UpdateTooltips(validate);

            // The altitude range comes from the whole height profile, so every segment shares one
            // vertical scale.
            DrawingRangeData.MinAltitude = Controller.HeightProfile.MinAltitude;
            DrawingRangeData.MaxAltitude = Controller.HeightProfile.MaxAltitude;
            // The distance range is clipped to the visible window, matching the clamped startX and
            // endX.
            DrawingRangeData.MinDistance = Mathf.Max(StartDistance, timelineRuler.DistanceLeft);
            DrawingRangeData.MaxDistance = Mathf.Min(EndDistance, timelineRuler.DistanceRight);

            // X starts at 0 because the element itself is moved to startX. Y starts at IconOffset,
            // and the height is 20 less than requested: a height of 80 gives y 10 and height 60.
            DrawingRangeData.DrawRect = new Rect(0, IconOffset, endX - startX, height - 20f);
            
            style.left = startX;
            style.width = DrawingRangeData.DrawRect.width;
        }

        /// <summary>
        /// Non-candidates get a gradient depth of 40 in DrawHeightProfile; candidates get 0.
        /// </summary>
        private bool HasGradient()
        {
            return !IsCandidate;
        }

        public bool IsWidget
        {
            // Widget and candidate state live only as CSS classes. Either setter leaves exactly
            // one of the two classes set, but before any set neither is present.
            get => GetClasses().Contains("widget");
            set
            {
                this.SetClass("widget", value);
                this.SetClass("candidate", !value);
            }
        }

        public bool IsCandidate
        {
            get => GetClasses().Contains("candidate");
            set
            {
                this.SetClass("widget", !value);
                this.SetClass("candidate", value);
            }
        }

        public bool TempHide
        {
            get => GetClasses().Contains("tempHide");
            set => this.SetClass("tempHide", value);
        }

        private void UpdateTooltips(bool displayValidationResult)
        {
            // When validation results are not shown, the segment counts as valid.
            var isValid = !displayValidationResult || validator.IsValid;
            if (IsWidget)
            {
                tooltipOverlay.tooltip = I18n.Ugc.Get("segmentWidgetTooltip");
            }
            else if (IsCandidate)
            {
                tooltipOverlay.tooltip = I18n.Ugc.Get("segmentCandidateTooltip", Data.Type.ToString());
            }
            else
            {
                // Plain segments show their type name, or the validator's text report when
                // invalid.
                tooltipOverlay.tooltip = isValid ? Data.Type.ToString() : validator.TextReport();
            }

            // Info or error styling follows isValid even for widgets and candidates.
            tooltipOverlay.SetClass("tooltip--info", isValid);
            tooltipOverlay.SetClass("tooltip--error", !isValid);
        }

        private void GenerateVisualContent(MeshGenerationContext mgc)
        {
            // Get points using adaptive quality
            var points = HeightProfilePointProvider.GetPoints(DrawingRangeData.MinDistance, DrawingRangeData.MaxDistance, resolvedStyle.width);

            // Every sample takes the element's resolved left border colour.
            Color rightColor = resolvedStyle.borderLeftColor;
            var heightSamples = new List<HeightProfileMeshHelper.HeightSample>(points.Count);

            // ProfileOffset shifts the graph down so it connects smoothly with the icon
            for (int i = 0; i < points.Count; i++)
            {
                // Spreads samples evenly from 0 to 1; for example, 5 points give 0, 0.25, 0.5,
                // 0.75 and 1.
                float ratio = i / (points.Count - 1f);
                float x = DrawingRangeData.XFromFraction(ratio);
                float y = DrawingRangeData.YFromAltitudeFromZero(points[i].Altitude) + ProfileOffset;

                heightSamples.Add(new HeightProfileMeshHelper.HeightSample
                {
                    X = x,
                    Y = y,
                    Color = rightColor
                });
            }

            // The resolved width passed here is the same width used above to size the sample
            // request.
            HeightProfileMeshHelper.DrawHeightProfile(mgc, heightSamples, HasGradient() ? 40f : 0f, 4f, 0.5f, resolvedStyle.width, 0f);

            // Place the icon above the graph around the segment center (8.5px each side)
            UpdateIconPosition(points);
        }
        
        /// <summary>
        /// Takes the highest on-screen point (smallest Y) among samples within 8.5 px of the
        /// centre. For example, a width of 170 gives 8.5/170 = 0.05, so ratios 0.45 to 0.55 are
        /// scanned. The icon's top is then placed 33 px above that point, never below 0: a centre Y
        /// of 50 gives a top of 17.
        /// </summary>
        private void UpdateIconPosition(IReadOnlyList<SimplifiedGpsDataPoint> points)
        {
            // Exceptions are swallowed so that a failed icon placement does not stop the mesh
            // callback.
            try
            {
                var drawRect = DrawingRangeData.DrawRect;
                if (icon == null || drawRect.width <= 0 || points == null || points.Count <= 0)
                    return;

                // Find the highest point (lowest screen Y) at the segment center (8.5px each side of center)
                float halfSegmentPixels = 8.5f;
                // Widths under 17 px push both bounds past 0 and 1, so after clamping every sample
                // is scanned.
                float centerRatioLow = Mathf.Clamp01(0.5f - (halfSegmentPixels / drawRect.width));
                float centerRatioHigh = Mathf.Clamp01(0.5f + (halfSegmentPixels / drawRect.width));

                float centerScreenY = float.MaxValue;
                for (int i = 0; i < points.Count; i++)
                {
                    float ratio = i / (points.Count - 1f);
                    if (ratio < centerRatioLow || ratio > centerRatioHigh) continue;

                    float screenY = DrawingRangeData.YFromAltitudeFromZero(points[i].Altitude) + IconOffset;
                    if (screenY < centerScreenY) centerScreenY = screenY;
                }

                // Fallback to segment middle if no valid points found at cener of the segment
                if (Math.Abs(centerScreenY - float.MaxValue) < 0.1f)
                {
                    // When no sample falls in the centre window, half the draw height is used
                    // instead.
                    centerScreenY = drawRect.height * 0.5f;
                }

                // Icon height is 17, plus a gap of 16 above the graph
                float topPosition = centerScreenY - 17 - 16;
                // top should never be below zero
                topPosition = Mathf.Max(0f, topPosition);

                // Set position and made sure icon will be always visible
                icon.style.top = topPosition;
                // The fixed 17 px size matches the icon height subtracted when computing the top.
                icon.style.width = 17;
                icon.style.height = 17;
            }
            catch (Exception)
            {
                // Ignore any icon positioning errors
            }
        }
        
        /// <summary>
        /// Disposing only removes the element from its parent.
        /// </summary>
        public void Dispose() => RemoveFromHierarchy();

        /// <summary>
        /// One instance per timeline. Redraw writes it and the paint callback reads it, which is
        /// why the order of those two calls matters.
        /// </summary>
        public HeightProfileScreen.DrawingRangeData DrawingRangeData { get; } = new();
    }
}
