// Stand-in for the remote services the program calls, written from the program's calls in src/:
// the Datadog intake of HttpDataDogClient (POST /api/v2/logs and POST /api/v2/series, gzip JSON, header DD-API-KEY;
// success is 200/202) and the analytics collector (AppConfig.SnowplowEndpoint, as sent by
// SydenorLib.Analytics.AnalyticEventManager: POST {SnowplowEndpoint}/com.snowplowanalytics.snowplow/tp2, payload_data JSON).
// What arrives is appended to received/*.jsonl, one JSON object a line.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Sydenor.Server
{
    public static class IntakeEndpoints
    {
        public static void Map(WebApplication app, ServerState state)
        {
            app.MapPost("/api/v2/logs", (HttpRequest request) => Datadog(request, state, "datadog-logs.jsonl", null));
            app.MapPost("/api/v2/series", (HttpRequest request) => Datadog(request, state, "datadog-metrics.jsonl", "series"));

            app.MapPost("/com.snowplowanalytics.snowplow/tp2", async (HttpContext context) =>
            {
                var body = await ReadJson(context.Request);
                if (body == null)
                {
                    return Results.BadRequest();
                }

                state.Append("analytics.jsonl", Lines(body, "data"));
                return Results.Ok();
            });
        }

        private static async Task<IResult> Datadog(HttpRequest request, ServerState state, string fileName, string listProperty)
        {
            if (string.IsNullOrEmpty(request.Headers["DD-API-KEY"]))
            {
                return Results.Json(new JsonObject { ["errors"] = new JsonArray("Forbidden") }, statusCode: StatusCodes.Status403Forbidden);
            }

            var body = await ReadJson(request);
            if (body == null)
            {
                return Results.Json(new JsonObject { ["errors"] = new JsonArray("Malformed JSON") }, statusCode: StatusCodes.Status400BadRequest);
            }

            state.Append(fileName, Lines(body, listProperty));
            return Results.Json(new JsonObject(), statusCode: StatusCodes.Status202Accepted);
        }

        // Each element of the array (the body itself, or its listProperty) as one line.
        private static IEnumerable<string> Lines(JsonNode body, string listProperty)
        {
            var list = listProperty == null ? body as JsonArray : (body as JsonObject)?[listProperty] as JsonArray;
            return list == null ? new[] { body.ToJsonString() } : list.Select(e => e?.ToJsonString() ?? "null").ToArray();
        }

        private static async Task<JsonNode> ReadJson(HttpRequest request)
        {
            Stream stream = request.Body;
            if (request.Headers.ContentEncoding.ToString().Contains("gzip"))
            {
                stream = new GZipStream(stream, CompressionMode.Decompress);
            }

            try
            {
                return await JsonNode.ParseAsync(stream);
            }
            catch (JsonException)
            {
                return null;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }
    }
}
