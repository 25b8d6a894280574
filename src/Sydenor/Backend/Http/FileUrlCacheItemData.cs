/*
 * Persisted record of one cache entry, written to the cache index under short JSON names;
 * LastRefreshed is UTC and drives staleness and expiry.
 */
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Http
{
    public class FileUrlCacheItemData
    {
        [JsonPropertyName("key")]
        public string Key;
        [JsonPropertyName("url")]
        public string Url;
        [JsonPropertyName("etag")]
        public string ETag;
        [JsonPropertyName("lm")]
        public System.DateTime? LastModified;
        /// <summary>
        /// Time in UTC
        /// </summary>
        [JsonPropertyName("lf")]
        public System.DateTime LastRefreshed;
    }
}
