/*
 * Response body of /auth/restore; GetRestoredUser stops when CustomToken is null or empty.
 */
using System;
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Auth.Model
{
    [Serializable]
    public class UserRestoreApiResponse
    {
        [JsonPropertyName("customToken")]
        public string CustomToken { get; set; }
    }
}
