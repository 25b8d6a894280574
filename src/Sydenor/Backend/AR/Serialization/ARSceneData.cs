/*
 * Holds the editable AR scene as one object that System.Text.Json maps to and from the snake_case
 * keys named by each JsonPropertyName attribute. Each list is its own track of key points, while
 * the lane definition, the start and finish frames and the backup assets sit beside them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Sydenor.Backend.AR.Model;

namespace Sydenor.Backend.AR.Serialization
{
    /// <summary>
    /// DTO: the editable AR scene of a remote project (scene.json)
    /// </summary>
    public class ARSceneData
    {
        [JsonPropertyName("models")]
        public List<ARModelKeyPointData> Models { get; set; }

        [JsonPropertyName("visibilities")]
        public List<ARFloatKeyPointData> Visibilities { get; set; }

        [JsonPropertyName("lane_definition")]
        public ARLaneDefinitionData LaneDefinition { get; set; }

        [JsonPropertyName("lightings")]
        public List<ARLightingKeyPointData> Lightings { get; set; }

        /// <summary>
        /// Shading entries extend the lighting key point type and add the in-shadow flag, so each
        /// one carries lighting values as well.
        /// </summary>
        [JsonPropertyName("shadings")]
        public List<ARShadingKeyPointData> Shadings { get; set; }

        [JsonPropertyName("light_directions")]
        public List<ARVector2KeyPointData> LightDirections { get; set; }

        [JsonPropertyName("segments")]
        public List<ARSegmentKeyPointData> Segments { get; set; }

        /// <summary>
        /// Frames are floats here, so a start or finish may fall between two whole frames.
        /// </summary>
        [JsonPropertyName("start_frame")]
        public float StartFrame { get; set; }

        [JsonPropertyName("finish_frame")]
        public float FinishFrame { get; set; }

        [JsonPropertyName("backup_assets")]
        public List<ARAssetData> BackupAssets { get; set; }
    }
}
