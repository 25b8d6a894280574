using System.Text.Json.Serialization;

namespace Sydenor.Backend.AR.Serialization
{
    /// <summary>
    /// DTO: a climb/rolling/sprint segment, distances in meters from the route start
    /// </summary>
    public class ARSummarySegmentData : ARSummaryClimbData
    {
        /// <summary>
        /// Only segments have a name; the climb fields are inherited.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// API type: climb, rolling or sprint
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }
    }
}
