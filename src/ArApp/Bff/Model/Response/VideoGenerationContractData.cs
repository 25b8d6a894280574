/*
 * JSON contracts for a generation's output. Each property is bound to an explicit camelCase name,
 * so the mapping holds whatever naming policy the serializer uses. A generation holds a list of
 * videos and a list of optical flow files. Both kinds share url, quality, size in bytes and fps. A
 * video adds a preview flag and an optional maximum coded optical flow magnitude.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ArApp.Bff.Model.Response
{
    /// <summary>
    /// Output of a processed route: the generation number and its videos and optical flow files.
    /// </summary>
    public class VideoGenerationContractData
    {
        [JsonPropertyName("generation")]
        public int Generation { get; set; }

        /// <summary>
        /// A missing list in the JSON leaves this null rather than empty.
        /// </summary>
        [JsonPropertyName("videos")]
        public List<VideoContractData> Videos { get; set; }

        [JsonPropertyName("opticalFlows")]
        public List<OpticalFlowContractData> OpticalFlows { get; set; }
    }

    public class VideoContractData
    {
        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("quality")]
        public int Quality { get; set; }

        [JsonPropertyName("sizeBytes")]
        public long SizeBytes { get; set; }

        [JsonPropertyName("fps")]
        public string Fps { get; set; }

        [JsonPropertyName("isPreview")]
        public bool IsPreview { get; set; }

        /// <summary>
        /// Nullable: absent or null in the JSON leaves it null.
        /// </summary>
        [JsonPropertyName("opticalFlowMaxCodedMagnitude")]
        public double? OpticalFlowMaxCodedMagnitude { get; set; }
    }

    public class OpticalFlowContractData
    {
        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("quality")]
        public int Quality { get; set; }

        [JsonPropertyName("sizeBytes")]
        public long SizeBytes { get; set; }

        [JsonPropertyName("fps")]
        public string Fps { get; set; }
    }
}
