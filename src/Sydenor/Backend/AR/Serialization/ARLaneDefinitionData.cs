/*
 * Serialized lane definition holding two lists of frame-and-value key points, one for the left
 * side and one for the right.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Sydenor.Backend.AR.Serialization
{
    /// <summary>
    /// DTO: Lane definition in meters
    /// </summary>
    public class ARLaneDefinitionData
    {
        [JsonPropertyName("left")]
        public List<ARFloatKeyPointData> Left { get; set; }

        [JsonPropertyName("right")]
        public List<ARFloatKeyPointData> Right { get; set; }
    }
}
