using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Sydenor.Backend.AR.Serialization
{
    /// <summary>
    /// DTO: route summary (summary.json, published as publish/summary.json)
    /// </summary>
    public class ARSummaryData
    {
        /// <summary>
        /// Route name as stored in summary.json; the same JSON also becomes publish/summary.json.
        /// </summary>
        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("left_handed")]
        public bool LeftHanded { get; set; }

        /// <summary>
        /// Thumbnail file name in the project's images folder
        /// </summary>
        [JsonPropertyName("image_name")]
        public string ImageName { get; set; }

        /// <summary>
        /// Climb entries use the base type, so unlike segments they carry no name or type.
        /// </summary>
        [JsonPropertyName("climbs")]
        public List<ARSummaryClimbData> Climbs { get; set; }

        /// <summary>
        /// Each segment adds a name and an API type to the climb fields.
        /// </summary>
        [JsonPropertyName("segments")]
        public List<ARSummarySegmentData> Segments { get; set; }
    }
}
