using System.Text.Json.Serialization;

namespace Sydenor.Backend.AR.Serialization
{
    /// <summary>
    /// DTO: text key point (split names)
    /// </summary>
    public class ARStringKeyPointData : ARBaseKeyPointData
    {
        /// <summary>
        /// Null when the field is missing.
        /// </summary>
        [JsonPropertyName("value")]
        public string Value { get; set; }
    }
}
