/*
 * A user identity with two string identifiers, serialized as "id" and "firebaseUid".
 */
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Logging.Datadog.V2.Model
{
    public class DatadogUserData
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }
        
        [JsonPropertyName("firebaseUid")]
        public string FirebaseUid { get; set; }
    }
}
