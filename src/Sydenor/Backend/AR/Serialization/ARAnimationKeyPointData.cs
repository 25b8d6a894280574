/*
 * JSON shape of one animation key point: the inherited frame plus a distance and position,
 * rotation and scale vectors, each read and written under its snake_case property name.
 */
using System.Text.Json.Serialization;
using SydenorLib.AR;

namespace Sydenor.Backend.AR.Serialization
{
    /// <summary>
    /// DTO: Animation in meters
    /// </summary>
    public class ARAnimationKeyPointData : ARBaseKeyPointData
    {
        /// <summary>
        /// Distance in meters
        /// </summary>
        [JsonPropertyName("distance")]
        public float Distance { get; set; }

        [JsonPropertyName("position_offset")]
        public VectorData PositionOffset { get; set; }

        [JsonPropertyName("rotation_offset")]
        public VectorData RotationOffset { get; set; }

        [JsonPropertyName("scale")]
        public VectorData Scale { get; set; }
    }
}
