/*
 * Response body of auth/persist, read from the persistenceToken JSON field.
 */
using System;
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Auth.Model
{
    [Serializable]
    public class UserPersistenceTokenApiResponse
    {
        [JsonPropertyName("persistenceToken")]
        public string PersistenceToken { get; set; }
    }
}
