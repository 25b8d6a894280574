/*
 * Builds the screen view event through chained setters that each store one parameter as a string
 * before the event is sent.
 */
using System;
using SydenorLib.Analytics.Model;

namespace SydenorLib.Analytics.Basic
{
    /// <summary>
    /// Event "screen_view": a screen was shown.
    /// </summary>
    public class ScreenViewAnalyticsEventDataCollector : BaseEventDataCollector
    {
        public ScreenViewAnalyticsEventDataCollector() : base("screen_view")
        {
        }

        public ScreenViewAnalyticsEventDataCollector WithId(Guid id)
        {
            // Stored in the Guid's default string form, lower-case hex with hyphens.
            SetParameter("id", id.ToString());
            return this;
        }

        public ScreenViewAnalyticsEventDataCollector WithName(string name)
        {
            SetParameter("name", name);
            return this;
        }

        public ScreenViewAnalyticsEventDataCollector WithType(AnalyticsComponentType type)
        {
            // The enum member's name, lower-cased with invariant culture rules.
            SetParameter("type", type.ToString().ToLowerInvariant());
            return this;
        }
    }
}
