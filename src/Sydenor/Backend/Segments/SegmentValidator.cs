/*
 * Checks one segment against its type's grade and length limits from
 * ARSegmentsController.SegmentDefinitions. It also checks it against the other segments, the
 * visible climbing widget areas and the clean route length held by ARSegmentsController.Instance.
 * The results are cached in six flags computed by the constructor, so Validate must be called
 * again after the segment or its neighbours change. TextReport joins all failure messages with
 * newlines, while the tooltip methods group them per edited field and return an empty string when
 * nothing fails.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;

namespace Sydenor.Backend.Segments
{
    public class SegmentValidator
    {
        private readonly SegmentData segment;

        public bool AverageGrade { get; private set; }
        public bool Length { get; private set; }
        public bool Overlap { get; private set; }
        public bool Coverage { get; private set; }
        public bool StartsOutsideWidget { get; private set; }
        public bool EndsOutsideWidget { get; private set; }

        /// <summary>
        /// True only when neither the start nor the end lies inside a widget area.
        /// </summary>
        public bool WidgetCollision => StartsOutsideWidget && EndsOutsideWidget;
        public bool IsValid => AverageGrade && Length && Overlap && Coverage && WidgetCollision;

        /// <summary>
        /// The required gap between segments, in the same units as the start and end distances.
        /// </summary>
        public const float MinGap = 300f;
        /// <summary>
        /// The share of the clean route length that all segments together may cover.
        /// </summary>
        public const float MaxCoverage = 0.5f;

        private static ARSegmentsController Controller => ARSegmentsController.Instance;

        public SegmentValidator(SegmentData segment)
        {
            this.segment = segment;
            Validate();
        }

        public void Validate()
        {
            AverageGrade = ValidateGrade();
            Length = ValidateLength();
            Overlap = ValidateNotOverlapping();
            Coverage = ValidateEnoughSpace();
            StartsOutsideWidget = ValidateNotStartsInsideWidget();
            EndsOutsideWidget = ValidateNotEndsInsideWidget();
        }

        private bool ValidateGrade()
        {
            var def = ARSegmentsController.SegmentDefinitions[segment.Type];
            return InRange(segment.AverageGrade, def.MinGrade, def.MaxGrade);
        }

        private bool ValidateLength()
        {
            var def = ARSegmentsController.SegmentDefinitions[segment.Type];
            return InRange(segment.Length, def.MinLength, def.MaxLength);
        }

        private bool ValidateNotOverlapping()
        {
            // Other segments are told apart by reference, so the segment itself is skipped when
            // the controller returns the same object.
            var overlaps = Controller.GetSegments().Any(s => s != segment && !AreSeparated(segment, s, MinGap));
            return !overlaps;
        }

        private bool ValidateNotStartsInsideWidget()
        {
            // With epsilon 0, StartsInside is true when the start is at or outside a widget's
            // bounds, so this flag becomes false only when some widget area strictly contains the
            // start; for example, a start of 600 inside a widget spanning 500 to 800.
            var overlaps = Controller.GetVisibleClimbingWidgetAreas().Any(s => s != segment && !StartsInside(segment, s, 0f));
            return !overlaps;
        }
        
        private bool ValidateNotEndsInsideWidget()
        {
            var overlaps = Controller.GetVisibleClimbingWidgetAreas().Any(s => s != segment && !EndsInside(segment, s, 0f));
            return !overlaps;
        }

        private bool ValidateEnoughSpace()
        {
            var segments = Controller.GetSegments();
            float totalLength = segments.Sum(s => s.Length);
            // Clean route segments always pass. For other types, the summed length of every
            // segment from the controller must not exceed half the clean route length; for
            // example, 5200 against a route of 10000 fails.
            return segment.Type == SegmentType.CleanRoute || totalLength <= Controller.CleanRouteLength * MaxCoverage;
        }

        public string TextReport()
        {
            var errors = new List<string>();
            if (!AverageGrade)
                errors.Add(TextAverageGrade());
            if (!Length)
                errors.Add(TextLength());
            if (!Overlap)
                errors.Add(TextOverlap());
            if (!Coverage)
                errors.Add(TextCoverage());
            if (!WidgetCollision)
                errors.Add(TextWidgetCollision());
            return string.Join("\n", errors);
        }
        
        private string TextAverageGrade()
        {
            var def = ARSegmentsController.SegmentDefinitions[segment.Type];
            return SegmentConstraintsFormatter.GetConstraintDescription(SegmentProperty.AverageGrade, def.MinGrade, def.MaxGrade);
        }

        private string TextLength()
        {
            var def = ARSegmentsController.SegmentDefinitions[segment.Type];
            return SegmentConstraintsFormatter.GetConstraintDescription(SegmentProperty.Length, def.MinLength, def.MaxLength);
        }

        private static string TextOverlap()
        {
            return I18n.Ugc.Get("segmentsValidatorOverlap", MinGap);
        }
        
        private static string TextCoverage()
        {
            // Formats 0.5 as "50" using the invariant culture.
            return I18n.Ugc.Get("segmentsValidatorCoverage", (MaxCoverage * 100).ToString(CultureInfo.InvariantCulture));
        }
        
        private static string TextWidgetCollision()
        {
            return I18n.Ugc.Get("segmentsWidgetCollision");
        }

        public string TooltipAverageGrade()
        {
            if (AverageGrade)
                return "";
            
            return TextAverageGrade();
        }
        
        public string TooltipLength()
        {
            var errors = new List<string>();
            if (!Length)
                errors.Add(TextLength());
            if (!Coverage)
                errors.Add(TextCoverage());
            // The end-in-widget message is shown here, and the start-in-widget message under
            // TooltipDistance.
            if (!EndsOutsideWidget)
                errors.Add(TextWidgetCollision());
            return errors.Count == 0 ? "" : string.Join("\n", errors);
        }
        
        public string TooltipDistance()
        {
            var errors = new List<string>();
            if (!Overlap)
                errors.Add(TextOverlap());
            if (!StartsOutsideWidget)
                errors.Add(TextWidgetCollision());
            return errors.Count == 0 ? "" : string.Join("\n", errors);
        }

        private static bool InRange(float value, float min, float max, float epsilon = 0.01f)
        {
            // Both bounds are widened by epsilon: with a minimum of 3, a value of 2.995 passes and
            // 2.98 fails.
            return value + epsilon >= min && value - epsilon <= max;
        }

        private static bool AreSeparated(SegmentData a, SegmentData b, float minGap, float epsilon = 0.01f)
        {
            // Two segments count as separated when one ends at least minGap before the other
            // starts, in either order. With a ending at 1000 and MinGap 300, b starting at 1300
            // passes, and b starting at 1250 fails when b also ends after a starts.
            return a.EndDistance + minGap <= b.StartDistance + epsilon || a.StartDistance - minGap >= b.EndDistance - epsilon;
        }
        
        private static bool StartsInside(SegmentData segment, SegmentData widget, float epsilon = 0.01f)
        {
            return segment.StartDistance <= widget.StartDistance - epsilon || segment.StartDistance >= widget.EndDistance + epsilon;
        }
        
        private static bool EndsInside(SegmentData segment, SegmentData widget, float epsilon = 0.01f)
        {
            return segment.EndDistance <= widget.StartDistance - epsilon || segment.EndDistance >= widget.EndDistance + epsilon;
        }
    }
}
