/*
 * Mirrors the JSON body of an OAuth2 token response. OAuth2Token copies the two tokens from it and
 * turns ExpiresIn into an absolute UTC expiry time.
 */
using System;
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Auth.Model
{
    [Serializable]
    public class OAuthTokenApiResponse
    {
        [JsonPropertyName("token_type")]
        public string TokenType { get; set; }

        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>Lifetime of the access token in seconds.</summary>
        [JsonPropertyName("expires_in")]
        public long ExpiresIn { get; set; }
    }
}
