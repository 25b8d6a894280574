using System.Text.Json.Serialization;
using UnityEngine;

namespace SydenorLib.AR
{
    /// <summary>
    /// The route inside <see cref="ARData"/>. Index i of the per-frame arrays is video frame i. World space is Unity's:
    /// meters, y up, z forward at the start.
    /// </summary>
    public class ARRouteData
    {
        [JsonPropertyName("camera_positions")]
        public Vector3[] CameraPositions { get; set; }

        [JsonPropertyName("camera_rotations")]
        public Quaternion[] CameraRotations { get; set; }

        [JsonPropertyName("camera_rotations_rear")]
        public Quaternion[] CameraRotationsRear { get; set; }

        [JsonPropertyName("main_rider_trajectory")]
        public Vector3[] MainRiderTrajectory { get; set; }

        /// <summary>
        /// Per video frame: how many frames ahead AR objects are visible.
        /// </summary>
        [JsonPropertyName("visibility")]
        public int[] Visibility { get; set; }

        [JsonPropertyName("light_rotation_frames")]
        public float[] LightRotationFrames { get; set; }

        /// <summary>
        /// Light direction per key frame: x = height angle, y = azimuth (degrees).
        /// </summary>
        [JsonPropertyName("light_rotations")]
        public VectorData[] LightRotations { get; set; }

        [JsonPropertyName("left_trajectory_frames")]
        public int[] LeftTrajectoryFrames { get; set; }

        [JsonPropertyName("left_trajectory_vertical_offsets")]
        public float[] LeftTrajectoryVerticalOffsets { get; set; }

        [JsonPropertyName("right_trajectory_frames")]
        public int[] RightTrajectoryFrames { get; set; }

        [JsonPropertyName("right_trajectory_vertical_offsets")]
        public float[] RightTrajectoryVerticalOffsets { get; set; }

        [JsonPropertyName("shadow_intensity_frames")]
        public float[] ShadowIntensityFrames { get; set; }

        [JsonPropertyName("shadow_intensities")]
        public float[] ShadowIntensities { get; set; }

        [JsonPropertyName("lighting_frames")]
        public float[] LightingFrames { get; set; }

        [JsonPropertyName("lightings")]
        public ARLightingData[] Lightings { get; set; }

        /// <summary>
        /// Produced by the server's tracking; passed through untouched.
        /// </summary>
        [JsonPropertyName("slam_segments")]
        public object SlamSegments { get; set; }

        /// <summary>
        /// Horizontal field of view of the video in degrees: one value for the whole route, or one per frame.
        /// </summary>
        [JsonPropertyName("camera_projection_parameters")]
        public float[] CameraProjectionParameters { get; set; }

        [JsonPropertyName("left_handed")]
        public bool LeftHanded { get; set; }

        [JsonPropertyName("video_frame_offset")]
        public float VideoFrameOffset { get; set; }

        [JsonPropertyName("video_frame_offset_mac")]
        public float VideoFrameOffsetMac { get; set; }

        /// <summary>
        /// Height of the camera above the road in meters.
        /// </summary>
        [JsonPropertyName("camera_height")]
        public float CameraHeight { get; set; }

        [JsonPropertyName("left_side_offset_frames")]
        public int[] LeftSideOffsetFrames { get; set; }

        [JsonPropertyName("left_side_offsets")]
        public float[] LeftSideOffsets { get; set; }

        [JsonPropertyName("right_side_offset_frames")]
        public int[] RightSideOffsetFrames { get; set; }

        [JsonPropertyName("right_side_offsets")]
        public float[] RightSideOffsets { get; set; }
    }
}
