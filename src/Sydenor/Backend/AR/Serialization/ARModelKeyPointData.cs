/*
 * JSON shape of one placed model key point: the inherited frame plus an asset URL and name,
 * position, rotation and scale vectors, and a nested list of animation key points. Flags and
 * floats control hiding outside the animation range, camera distance, visibility, sound playback
 * and masking, and an optional in-ride message object.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using SydenorLib.AR;

namespace Sydenor.Backend.AR.Serialization
{
    public class ARModelKeyPointData : ARBaseKeyPointData
    {
        [JsonPropertyName("asset_url")]
        public string AssetUrl { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("position_offset")]
        public VectorData PositionOffset { get; set; }

        [JsonPropertyName("rotation_offset")]
        public VectorData RotationOffset { get; set; }

        [JsonPropertyName("scale")]
        public VectorData Scale { get; set; }

        [JsonPropertyName("animation")]
        public List<ARAnimationKeyPointData> Animation { get; set; }

        [JsonPropertyName("is_hidden_outside_animation_range")]
        public bool IsHiddenOutsideAnimationRange { get; set; }

        [JsonPropertyName("hold_camera_distance")]
        public bool HoldCameraDistance { get; set; }

        [JsonPropertyName("visibility")]
        public float Visibility { get; set; }

        /// <summary>
        /// Unlike the other names this JSON key starts with a capital letter; System.Text.Json
        /// matches names case-sensitively by default, so the input must use this exact casing
        /// unless the serializer options say otherwise.
        /// </summary>
        [JsonPropertyName("Custom_visibility")]
        public bool CustomVisibility { get; set; }

        [JsonPropertyName("is_sound")]
        public bool IsSound { get; set; }

        [JsonPropertyName("play_sound_frame")]
        public float PlaySoundFrame { get; set; }

        [JsonPropertyName("in_ride_message")]
        public ARModelInRideMessageData InRideMessage { get; set; }

        [JsonPropertyName("is_mask_object")]
        public bool IsMaskObject { get; set; }
    }
}
