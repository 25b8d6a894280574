/*
 * Serialized message attached to a model: its text and a duration stored as a double.
 */
using System.Text.Json.Serialization;

namespace Sydenor.Backend.AR.Serialization
{
    public class ARModelInRideMessageData
    {
        [JsonPropertyName("text")]
        public string Text { get; set; }

        [JsonPropertyName("duration")]
        public double Duration { get; set; }
    }
}
