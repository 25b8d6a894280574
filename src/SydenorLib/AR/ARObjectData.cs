using System.Text.Json.Serialization;

namespace SydenorLib.AR
{
    /// <summary>
    /// An object placed along the route in <see cref="ARData"/>: an asset model or a terrain chunk segment.
    /// </summary>
    public class ARObjectData
    {
        public const int AssetObjectTypeId = 6;
        public const int ChunkSegmentObjectTypeId = 7;

        [JsonPropertyName("hash")]
        public string Hash { get; set; }

        [JsonPropertyName("object_type_id")]
        public int ObjectTypeId { get; set; }

        /// <summary>
        /// Route distance in meters.
        /// </summary>
        [JsonPropertyName("distance")]
        public float Distance { get; set; }

        /// <summary>
        /// Video frame; negative when only <see cref="Distance"/> places the object.
        /// </summary>
        [JsonPropertyName("frame")]
        public float Frame { get; set; } = -1;

        [JsonPropertyName("position_offset")]
        public VectorData PositionOffset { get; set; }

        [JsonPropertyName("rotation_offset")]
        public VectorData RotationOffset { get; set; }

        [JsonPropertyName("scale")]
        public VectorData Scale { get; set; }

        [JsonPropertyName("manual_visibility")]
        public float ManualVisibility { get; set; }

        [JsonPropertyName("time_data")]
        public ARObjectTimeTransformData[] TimeData { get; set; }

        /// <summary>
        /// Asset URL, or for a chunk segment the stem of its mesh files.
        /// </summary>
        [JsonPropertyName("custom_url")]
        public string CustomUrl { get; set; }

        [JsonPropertyName("ar_name")]
        public string ArName { get; set; }

        [JsonPropertyName("is_sound")]
        public bool IsSound { get; set; }

        [JsonPropertyName("is_mask_object")]
        public bool IsMaskObject { get; set; }

        /// <summary>
        /// Video frame at which the sound starts; -1 = none.
        /// </summary>
        [JsonPropertyName("play_sound_frame")]
        public float PlaySoundFrame { get; set; } = -1;

        public bool IsFrameValid()
        {
            return Frame >= 0;
        }

        public bool IsChunkSegment()
        {
            return ObjectTypeId == ChunkSegmentObjectTypeId;
        }
    }
}
