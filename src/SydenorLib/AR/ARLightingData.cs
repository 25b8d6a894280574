using System.Text.Json.Serialization;

namespace SydenorLib.AR
{
    /// <summary>
    /// Light of the AR scene at one key frame; all values 0..1 (temperature 0 = 2700 K, 0.5 = 4200 K, 1 = 6000 K).
    /// </summary>
    public class ARLightingData
    {
        public static ARLightingData Default => new ARLightingData
        {
            Intensity = 1f,
            ShadowStrength = 1f,
            Temperature = 0.5f,
            Ambient = 1f
        };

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
