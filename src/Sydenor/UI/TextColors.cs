/*
 * Maps each semantic text colour to its Design 3 colour in ColorsLegacy, so UI code can pick a
 * colour by its role instead of by a concrete value.
 */
using System;
using UnityEngine;

namespace Sydenor.UI
{
    /// <summary>
    /// Semantic text colours of the design system.
    /// </summary>
    public enum TextColors
    {
        Subtle,
        Positive,
        Negative,
    }

    public static class TextColorsExtensions
    {
        public static Color ToColor(this TextColors color)
        {
            switch (color)
            {
                case TextColors.Subtle: return ColorsLegacy.Design3.Text.Subtle;
                case TextColors.Positive: return ColorsLegacy.Design3.Text.Positive;
                case TextColors.Negative: return ColorsLegacy.Design3.Text.Negative;
                // An enum value outside the three named members, for example one cast from an
                // integer, throws instead of falling back to a colour.
                default: throw new ArgumentOutOfRangeException(nameof(color), color, null);
            }
        }
    }
}
