/*
 * Describes one climb of a route summary as JSON numbers and a category string.
 * ARSummarySegmentData extends it with a name and a type, so segments carry these same fields.
 */
using System.Text.Json.Serialization;

namespace Sydenor.Backend.AR.Serialization
{
    /// <summary>
    /// DTO: a detected climb, distances in meters from the route start
    /// </summary>
    public class ARSummaryClimbData
    {
        [JsonPropertyName("start_point_distance_meters")]
        public float StartPointDistanceMeters { get; set; }

        [JsonPropertyName("end_point_distance_meters")]
        public float EndPointDistanceMeters { get; set; }

        /// <summary>
        /// This is a separate stored value; nothing in this type keeps it equal to the end distance
        /// minus the start distance.
        /// </summary>
        [JsonPropertyName("distance_meters")]
        public float DistanceMeters { get; set; }

        [JsonPropertyName("elevation_meters")]
        public float ElevationMeters { get; set; }

        [JsonPropertyName("average_grade")]
        public float AverageGrade { get; set; }

        [JsonPropertyName("climb_category")]
        public string ClimbCategory { get; set; }
    }
}
