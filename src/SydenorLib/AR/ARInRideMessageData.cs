using System.Text.Json.Serialization;

namespace SydenorLib.AR
{
    /// <summary>
    /// A text shown to the rider from a video frame on, for Duration seconds.
    /// </summary>
    public class ARInRideMessageData
    {
        [JsonPropertyName("frame")]
        public float Frame { get; set; }

        [JsonPropertyName("text")]
        public string Text { get; set; }

        [JsonPropertyName("duration")]
        public double Duration { get; set; }
    }
}
