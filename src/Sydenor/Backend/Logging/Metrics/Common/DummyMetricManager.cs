/*
 * A metric manager that reports logging as disabled and returns no-op collectors and the Off
 * duration scope types, so callers can create metrics and timed scopes unconditionally.
 */
using NLog;

namespace Sydenor.Backend.Logging.Metrics.Common
{
    public class DummyMetricManager : IMetricManager
    {
        /// <summary>
        /// A new collector is returned on each call.
        /// </summary>
        public IMetricDataCollector Create(MetricType type) => new DummyMetricDataCollector();

        public bool IsEnabledLogging { get; } = false;

        public IDurationLogScope CreateDurationMetricScope(LogEventBuilder leb, string memberName = "")
        {
            return new OffDurationLogScope();
        }

        public IHttpDurationLogScope CreateHttpDurationMetricScope(LogEventBuilder leb, string memberName = "")
        {
            return new OffHttpDurationLogScope();
        }

        public IIntervalDurationLogScope CreateIntervalDurationScope(LogEventBuilder leb, string memberName = "")
        {
            return new OffIntervalDurationLogScope();
        }
    }
}
