/*
 * Buffers samples of one metric series and passes them to an IMetricSender in batches. Append
 * keeps a point only when more than minInterval seconds have passed since the last one, stamps it
 * with Unix time in seconds, and calls Send once the buffered points span sendInterval seconds.
 * Send also runs on Dispose and just before the metadata manager changes its tags, so each batch
 * carries the tags that were current while its points were collected. Subclasses decide when to
 * sample by implementing Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.Logging.Datadog.V2.Model;
using Sydenor.Backend.Utils;

namespace Sydenor.Backend.Logging.Metrics.Common
{
    public abstract class BaseMetricDataCollector : IMetricDataCollector
    {
        private readonly MetricsSeriesData data;
        private readonly SortedList<long, MetricsSeriesPointsData> values;

        private readonly ILoggingMetadataManager tagsManager;
        private readonly IMetricSender metricSender;
        private readonly long minInterval;
        private readonly long sendInterval;
        private long first;
        private long last;

        public BaseMetricDataCollector(
            ILoggingMetadataManager metricTagsManager,
            IMetricSender metricDataSender,
            string name,
            MetricSeriesType type,
            TimeSpan minInterval,
            TimeSpan sendInterval,
            string unit = null)
        {
            this.tagsManager = metricTagsManager ?? throw new ArgumentNullException(nameof(metricTagsManager));
            this.metricSender = metricDataSender ?? throw new ArgumentNullException(nameof(metricDataSender));

            this.data = new MetricsSeriesData
            {
                Name = name,
                Type = (int)type,
                Unit = unit,
            };

            this.values = new SortedList<long, MetricsSeriesPointsData>();

            // Both intervals are truncated to whole seconds to match the second-resolution
            // timestamps; 1.5 s becomes 1.
            this.minInterval = (long)minInterval.TotalSeconds;
            this.sendInterval = (long)sendInterval.TotalSeconds;

            this.tagsManager.BeforeTagsChanged -= this.TagsManagerOnBeforeTagsChanged;
            this.tagsManager.BeforeTagsChanged += this.TagsManagerOnBeforeTagsChanged;
        }

        public void Dispose()
        {
            this.Send();
        }

        private void TagsManagerOnBeforeTagsChanged(object sender, EventArgs e)
        {
            this.Send();
        }

        public void Append(double value)
        {
            long now = DateTimeUtils.UnixTimestamp;
            // The gap must exceed minInterval: with 1, after a point at t=100 samples at 100 and
            // 101 are dropped and t=102 is kept. This also keeps the sorted list from getting a
            // duplicate timestamp key.
            if (now - this.last <= this.minInterval)
            {
                return;
            }

            var pointsData = new MetricsSeriesPointsData()
            {
                Timestamp = now,
                Value = Math.Round(value, 2),
            };

            this.values.Add(pointsData.Timestamp, pointsData);

            this.last = now;

            // The first point of a batch only opens the window; with sendInterval 30, a batch
            // starting at t=100 is sent when a point lands at t=130 or later.
            if (this.values.Count == 1)
            {
                this.first = now;
                return;
            }

            if (this.last - this.first >= this.sendInterval)
            {
                this.Send();
            }
        }

        public void Send()
        {
            if (this.values.Count <= 0)
            {
                return;
            }

            // Points and tags are set on a clone of the template, so the name, type and unit carry
            // over to each batch.
            var metricsSeriesData = this.data.Clone();

            metricsSeriesData.Points = this.values.Values.ToArray();
            metricsSeriesData.Tags = this.tagsManager.GetCurrentTagsEnum();

            // The buffer and window are reset before sending; with last back at 0, the next Append
            // is always accepted and starts a new batch.
            this.values.Clear();
            this.first = this.last = 0;
            this.metricSender.SendMetric(metricsSeriesData);
        }

        public abstract void Update();
    }
}
