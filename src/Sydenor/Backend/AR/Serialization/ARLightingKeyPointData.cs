/*
 * JSON key point for lighting: the inherited frame plus four floats for intensity, shadow
 * strength, temperature and ambient, each under a snake_case name.
 */
using System.Text.Json.Serialization;

namespace Sydenor.Backend.AR.Serialization
{
    public class ARLightingKeyPointData : ARBaseKeyPointData
    {
        [JsonPropertyName("intensity")]
        public float Intensity { get; set; }

        [JsonPropertyName("shadow_strength")]
        public float ShadowStrength { get; set; }

        [JsonPropertyName("temperature")]
        public float Temperature { get; set; }
        
        [JsonPropertyName("ambient")]
        public float Ambient { get; set; }
    }
}
