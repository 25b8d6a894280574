/*
 * Posts gzip-compressed JSON to Datadog's log intake and v2 series endpoints, sending the API key
 * in the DD-API-KEY header. The constructor works out both endpoint URIs once, either from a site
 * name or from a full base URL. Each send builds a POST request, compresses the body, and throws
 * unless the status is 200 or 202. Dispose also disposes an HttpClient passed in by the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Sydenor.Backend.Logging.Datadog.V2.Model;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;

namespace Sydenor.Backend.Logging.Datadog.V2
{
    public class HttpDataDogClient : IDataDogClient
    {
        private const string ApiKeyHeader = "DD-API-KEY";
        private const string SendMetricsPath = "api/v2/series";
        private const string BaseUrlTemplate = "https://api.{0}";
        private const string PostLogEndpointTemplate = "https://http-intake.logs.{0}/api/v2/logs";
        private const string JsonContentType = "application/json";
        private const string GzipContentEncoding = "gzip";
        private readonly JsonSerializerOptions jsonSerializerOptions;

        private readonly HttpClient httpClient;
        private readonly string apiKey;
        private bool isDisposed;
        private readonly Uri sendMetricUri;
        private readonly Uri baseLogUri;

        public HttpDataDogClient(string apiKey, string host, HttpClient httpClient = null)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                // Empty and whitespace values are rejected with this exception as well as null
                // ones.
                throw new ArgumentNullException(nameof(apiKey));
            }
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new ArgumentNullException(nameof(host));
            }
            // Dispose disposes this instance even when the caller supplied it.
            this.httpClient = httpClient ?? new HttpClient();
            if (host.Contains("://"))
            {
                // a base URL (a local intake) instead of a Datadog site: both endpoints under it
                baseLogUri = new Uri(host.TrimEnd('/') + "/api/v2/logs");
                sendMetricUri = new Uri(host.TrimEnd('/') + "/" + SendMetricsPath);
            }
            else
            {
                baseLogUri = new Uri(string.Format(PostLogEndpointTemplate, host));
                // Setting Path replaces the builder's path, so the metrics URI is the API base
                // plus "api/v2/series".
                var builder = new UriBuilder(string.Format(BaseUrlTemplate, host))
                {
                    Path = SendMetricsPath
                };
                sendMetricUri = builder.Uri;
            }
            this.apiKey = apiKey;
            
            // Null-valued properties are left out of serialized metric payloads.
            jsonSerializerOptions = JsonUtils.MakeCopy(options =>
            {
                options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
                options.WriteIndented = true;
            });
        }
        
        public void Dispose()
        {
            // Repeat calls are no-ops.
            if (isDisposed)
            {
                return;
            }
            httpClient.Dispose();
            isDisposed = true;
        }
        
        public async Task WriteLogAsync(IReadOnlyCollection<string> events)
        {
            // The events must already be JSON objects; they are joined into one JSON array. The
            // request and response are disposed once the status has been checked.
            using var request = CreateNewLogRequest(events);
            using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
            await ResponseHandler(response, nameof(WriteLogAsync));
        }

        public async Task SendMetricsAsync(MetricsSeriesData[] data)
        {
            using var request = CreateNewPostRequest(sendMetricUri);
            var json = new MetricsData
            {
                Series = data
            }.ToJSON(jsonSerializerOptions);
            // AppendGzipJsonContent sets content on the same request and returns it, so the using
            // on the request also disposes the content.
            using var response = await httpClient.SendAsync(AppendGzipJsonContent(request, json));
            await ResponseHandler(response, nameof(SendMetricsAsync));
        }

        private HttpRequestMessage CreateNewLogRequest(IReadOnlyCollection<string> items)
        {
            // The items {"a":1} and {"b":2} give [{"a":1},{"b":2}], and an empty collection gives
            // "[]".
            return AppendGzipJsonContent(CreateNewPostRequest(baseLogUri), 
                $"[{string.Join(",", items)}]");
        }

        private HttpRequestMessage CreateNewPostRequest(Uri uri)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, uri);
            request.Headers.Add(ApiKeyHeader, apiKey);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonContentType));
            return request;
        }

        private static HttpRequestMessage AppendGzipJsonContent(HttpRequestMessage request, string json)
        {
            // The GZipStream's using block must end before ToArray, because only disposal writes
            // the final gzip block; MemoryStream.ToArray still works after the stream is closed.
            using var ms = new MemoryStream();
            using(var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(json))) 
            using(var gzipStream = new GZipStream(ms, CompressionMode.Compress))
            {
                memoryStream.CopyTo(gzipStream);
            }
            request.Content = new ByteArrayContent(ms.ToArray());
            // The Content-Encoding header tells the server to decompress the gzip body before
            // parsing it.
            request.Content.Headers.ContentEncoding.Add(GzipContentEncoding);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(JsonContentType);
            return request;
        }
        
        private static async Task ResponseHandler(HttpResponseMessage response, string operation)
        {
            // Only 200 and 202 count as success, so any other status, including other 2xx codes,
            // throws with the response body in the message.
            if (response.StatusCode != System.Net.HttpStatusCode.OK && response.StatusCode != System.Net.HttpStatusCode.Accepted)
            {
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                throw new Exception($"Datadog operation {operation} failed: [status: {response.StatusCode}, message: {content}]");
            }
        }
    }
}
