/*
 * Sends a single Datadog metric series entry, one call per metric.
 */
using Sydenor.Backend.Logging.Datadog.V2.Model;

namespace Sydenor.Backend.Logging.Metrics
{
    public interface IMetricSender
    {
        void SendMetric(MetricsSeriesData metric);
    }
}
