/*
 * Builds a localized, capitalized description of a min/max bound on a segment property. It chooses
 * a fixed, between, at-least, at-most or bare-name message depending on which bounds are set,
 * treating float.MinValue and float.MaxValue as open.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sydenor.Backend.Segments
{
    public static class SegmentConstraintsFormatter
    {
        public const float OpenMin = float.MinValue;
        public const float OpenMax = float.MaxValue;

        /// <summary>
        /// Only these two properties have entries; any other makes the indexer throw.
        /// </summary>
        private static readonly Dictionary<SegmentProperty, (string nameKey, string unit)> PropertyNameKeys =
            new()
            {
                { SegmentProperty.AverageGrade, ("segmentsPropertyAverageGrade", "%") },
                { SegmentProperty.Length, ("segmentsPropertyLength", "m") },
            };
        
        public static string GetConstraintDescription(SegmentProperty property, float min, float max)
        {
            var name = I18n.Ugc.Get(PropertyNameKeys[property].nameKey);
            var unit = PropertyNameKeys[property].unit;
            // Joins value and unit with a space, e.g. 300 and m give "300 m".
            string Unit(float value) => value + " " + unit;

            string result;
            // Equal bounds, such as a 300 to 300 sprint length, yield the fixed message.
            if (AreEqual(min, max))
            {
                result = I18n.Ugc.Get("segmentsConstraintFixed", name, Unit(min));
            }
            else
            {
                var hasMin = !AreEqual(min, OpenMin);
                var hasMax = !AreEqual(max, OpenMax);
                if (hasMin && hasMax)
                    result = I18n.Ugc.Get("segmentsConstraintBetween", name, Unit(min), Unit(max));
                else if (hasMin)
                    result = I18n.Ugc.Get("segmentsConstraintGreaterOrEqual", name, Unit(min));
                else if (hasMax)
                    result = I18n.Ugc.Get("segmentsConstraintLessOrEqual", name, Unit(max));
                else
                    result = name;
            }

            // Upper-cases only the first character of whatever the localized template produced.
            return CapitalizeFirst(result);
        }

        private static string CapitalizeFirst(string value) => 
            string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];

        /// <summary>
        /// Absolute tolerance of 0.00001, used both for fixed bounds and for spotting the open
        /// sentinels.
        /// </summary>
        private static bool AreEqual(float a, float b, float epsilon = 0.00001f) =>  Mathf.Abs(a - b) <= epsilon;
    }
}
