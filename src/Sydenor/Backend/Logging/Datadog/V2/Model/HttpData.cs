/*
 * JSON shapes for an HTTP exchange, with the request fields at the top and the URL parts nested
 * under "url_details".
 */
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Logging.Datadog.V2.Model
{
    public class HttpData
    {
        [JsonPropertyName("url")] public string Url { get; set; }
        /// <summary>
        /// A non-nullable int, so an unset status serializes as 0.
        /// </summary>
        [JsonPropertyName("status_code")] public int StatusCode { get; set; }
        [JsonPropertyName("method")] public string Method { get; set; }
        [JsonPropertyName("referer")] public string Referer { get; set; }
        [JsonPropertyName("request_id")] public string RequestId { get; set; }
        [JsonPropertyName("useragent")] public string UserAgent { get; set; }
        [JsonPropertyName("version")] public string Version { get; set; }
        [JsonPropertyName("url_details")] public HttpDetailData Detail { get; set; }
    }
    
    public class HttpDetailData
    {
        [JsonPropertyName("host")] public string Host { get; set; }
        /// <summary>
        /// Nullable, so an absent port serializes as null instead of 0.
        /// </summary>
        [JsonPropertyName("port")] public int? Port { get; set; }
        [JsonPropertyName("path")] public string Path { get; set; }
        [JsonPropertyName("queryString")] public string QueryString { get; set; }
        [JsonPropertyName("schema")] public string Schema { get; set; }
    }
}
