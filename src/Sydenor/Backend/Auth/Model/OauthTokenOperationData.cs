/*
 * JSON body for the /oauth/token request. JsonPropertyName sets the snake_case names sent on the
 * wire, and every property is left out of the JSON when null. One class can therefore serve every
 * grant, and each body carries only the fields that were set on it.
 */
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Auth.Model
{
    public class OauthTokenOperationData
    {
        [JsonPropertyName("client_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ClientId { get; set; }

        [JsonPropertyName("client_secret")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ClientSecret { get; set; }

        [JsonPropertyName("grant_type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string GrantType  { get; set; }

        [JsonPropertyName("resource")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Resource { get; set; }

        /// <summary>
        /// The subject fields go in the body only when the factory fills them; a null value drops
        /// the key entirely rather than sending a JSON null.
        /// </summary>
        [JsonPropertyName("subject_token_type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string SubjectTokenType { get; set; }

        [JsonPropertyName("subject_token")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string SubjectToken { get; set; }
        
        [JsonPropertyName("subject_nonce")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string SubjectNonce { get; set; }

        [JsonPropertyName("custom_token")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string CustomToken { get; set; }
         
        [JsonPropertyName("refresh_token")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string RefreshToken { get; set; }

        [JsonPropertyName("username")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Username { get; set; }

        /// <summary>
        /// Holds the user's password as plain text in the request body.
        /// </summary>
        [JsonPropertyName("password")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Password { get; set; }
    }
}
