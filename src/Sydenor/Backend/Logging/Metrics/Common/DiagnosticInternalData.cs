/*
 * Diagnostics on/off flag and level, serialized with System.Text.Json as "enabled" and "level".
 */
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Logging.Metrics.Common
{
    public class DiagnosticInternalData
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }
        
        [JsonPropertyName("level")]
        public DiagnosticsLevelType Level { get; set; }
    }
}
