/*
 * One metric sample: a timestamp and a double value, serialized under lowercase JSON names.
 */
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Logging.Datadog.V2.Model
{
    public class MetricsSeriesPointsData
    {
        [JsonPropertyName("timestamp")]
        public long Timestamp { get; set; }

        [JsonPropertyName("value")]
        public double Value { get; set; }
    }
}
