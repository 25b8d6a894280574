/*
 * A metric collector whose members all do nothing, so callers can record metrics without checking
 * whether metrics are enabled.
 */
namespace Sydenor.Backend.Logging.Metrics.Common
{
    public class DummyMetricDataCollector : IMetricDataCollector
    {
        public void Dispose()
        {
        }

        public void Init(ILoggingMetadataManager metricTagsManager, IMetricSender metricDataSender)
        {
        }

        public void Append(double value)
        {
        }

        public void Update()
        {
        }

        public void Send()
        {
        }
    }
}
