/*
 * Interval names for duration log scopes. Resolving is stored as "ResolvedAt", so its member name
 * and its string differ.
 */
namespace Sydenor.Backend.Logging.Metrics
{
    public static class MetricConstants
    {
        /// <summary>
        /// Duration log scope initials
        /// </summary>
        public static class Intervals
        {
            public const string InQueue = "InQueueTime";
            public const string Resolving = "ResolvedAt";
        }
    }
}
