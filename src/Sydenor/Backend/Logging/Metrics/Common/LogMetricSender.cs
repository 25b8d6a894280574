/*
 * Delivers a metric by logging an Info event that carries it through WithMetric; a null metric is
 * ignored.
 */
using System;
using Sydenor.Backend.Logging.Datadog.V2.Model;
using NLog;
using SydenorLib.Logging;

namespace Sydenor.Backend.Logging.Metrics.Common
{
    public class LogMetricSender : IMetricSender
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        public void SendMetric(MetricsSeriesData metric)
        {
            if (metric == null)
            {
                return;
            }
            Log.ForInfoEvent()
                .WithMetric(metric)
                .Message("Metric: {Name} was logged at time: {Time}", metric.Name, DateTime.Now.Ticks)
                .Log();
        }
    }
}
