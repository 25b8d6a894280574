using System.Text.Json.Serialization;

namespace Sydenor.Backend.AR.Serialization
{
    /// <summary>
    /// DTO: Base key points in meters
    /// </summary>
    public class ARBaseKeyPointData
    {
        /// <summary>
        /// Distance in meters
        /// </summary>
        [JsonPropertyName("frame")]
        public float Frame { get; set; }
    }
}
