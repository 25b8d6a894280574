/*
 * Datadog v2 metric series shape serialized with System.Text.Json, where Name is written as
 * "metric". Clone yields a copy without points that shares the same Tags array, since
 * MemberwiseClone is shallow.
 */
using System;
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Logging.Datadog.V2.Model
{
    public class MetricsSeriesData
    {
        [JsonPropertyName("interval")]
        public long? Interval { get; set; }

        [JsonPropertyName("type")]
        public int Type { get; set; }

        [JsonPropertyName("metric")]
        public string Name { get; set; }

        [JsonPropertyName("tags")]
        public string[] Tags { get; set; }

        [JsonPropertyName("unit")]
        public string Unit { get; set; }

        [JsonPropertyName("source_type_name")]
        public string SourceTypeName { get; set; }

        [JsonPropertyName("points")]
        public MetricsSeriesPointsData[] Points { get; set; }

        public MetricsSeriesData Clone()
        {
            var result = (MetricsSeriesData)this.MemberwiseClone();
            // Clearing Points lets the copy be filled with new points without touching the
            // original's array.
            result.Points = null;
            return result;
        }
    }
}
