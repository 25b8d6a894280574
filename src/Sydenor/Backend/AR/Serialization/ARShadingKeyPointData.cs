using System.Text.Json.Serialization;

namespace Sydenor.Backend.AR.Serialization
{
    /// <summary>
    /// DTO: shading key point; in_shadow true = shade starts, false = shade ends, null = light change only
    /// </summary>
    public class ARShadingKeyPointData : ARLightingKeyPointData
    {
        /// <summary>
        /// Nullable so that both a missing field and a JSON null read as "light change only".
        /// </summary>
        [JsonPropertyName("in_shadow")]
        public bool? InShadow { get; set; }
    }
}
