using System.Text.Json.Serialization;

namespace Sydenor.Backend.AR.Serialization
{
    /// <summary>
    /// DTO: Float key points in meters
    /// </summary>
    public class ARFloatKeyPointData : ARBaseKeyPointData
    {
        /// <summary>
        /// Value paired with the inherited Frame; a missing "value" key deserializes as 0.
        /// </summary>
        [JsonPropertyName("value")]
        public float Value { get; set; }
    }
}
