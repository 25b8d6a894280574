using System.Text.Json.Serialization;

namespace Sydenor.Backend.AR.Serialization
{
    /// <summary>
    /// DTO: route segment, distances in meters
    /// </summary>
    public class ARSegmentKeyPointData
    {
        [JsonPropertyName("start_distance")]
        public float StartDistance { get; set; }

        [JsonPropertyName("end_distance")]
        public float EndDistance { get; set; }

        /// <summary>
        /// API type: climb, rolling or sprint
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("climb_category")]
        public string ClimbCategory { get; set; }
    }
}
