using System.Text.Json.Serialization;

namespace SydenorLib.AR
{
    /// <summary>
    /// One animation key of an AR object: its transform at a video frame / route distance.
    /// </summary>
    public class ARObjectTimeTransformData
    {
        [JsonPropertyName("frame")]
        public float Frame { get; set; }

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
