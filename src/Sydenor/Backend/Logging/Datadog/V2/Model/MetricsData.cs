/*
 * Wraps metric series in the top-level "series" array that the series endpoint expects.
 */
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Logging.Datadog.V2.Model
{
    public class MetricsData
    {
        [JsonPropertyName("series")]
        public MetricsSeriesData[] Series { get; set; }
    }
}
