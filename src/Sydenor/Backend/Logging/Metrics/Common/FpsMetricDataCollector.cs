/*
 * Feeds the shared FpsCounter's frame rate into a rate metric named sydenor.ar.fps. It relies on
 * the base collector's 1-second minimum gap between points and its 30-second batching.
 */
using JetBrains.Annotations;
using Sydenor.Backend.Logging.Datadog.V2.Model;
using SydenorLib.UI.Performance;

namespace Sydenor.Backend.Logging.Metrics.Common
{
    [UsedImplicitly]
    public class FpsMetricDataCollector : BaseMetricDataCollector
    {
        private const string Name = "sydenor.ar.fps";
        private const string Unit = "fps";

        private readonly FpsCounter fpsCounter;

        public FpsMetricDataCollector(ILoggingMetadataManager metricTagsManager, IMetricSender metricDataSender)
            : base(metricTagsManager, metricDataSender, Name, MetricSeriesType.Rate, System.TimeSpan.FromSeconds(1), System.TimeSpan.FromSeconds(30), Unit)
        {
            this.fpsCounter = FpsCounter.SharedInstance;
        }

        public override void Update()
        {
            // Only frame indices that are multiples of 10 are sampled; the base collector still
            // drops samples that come too soon after the last kept point.
            if (this.fpsCounter.FrameIndex % 10 != 0)
            {
                return;
            }

            this.Append(this.fpsCounter.Fps);
        }
    }
}
