// Stand-in for the remote services the program calls, written from the program's calls in src/:
// the UGC API gateway (remote projects, "tasks"; base URL AppConfig.UGCApiGatewayUrl) as the operations in
// src/Assets/Project/Backend/Project/Http/ call it: GET /tasks, GET /tasks/{id}, POST /tasks,
// GET /tasks/{id}/upload-signed-url, POST /tasks/{id}/upload-completed, POST /tasks/{id}/publish, PUT /tasks/{id}/access,
// and the PUT to the signed URL (RemoteProjectsManager.UploadOutputFile). upload-completed processes the task (TaskProcessing).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Sydenor.Server
{
    public static class TaskEndpoints
    {
        private static readonly TimeSpan SignedUrlLifetime = TimeSpan.FromHours(1);

        public static void Map(WebApplication app, ServerState state)
        {
            app.MapGet("/tasks", (HttpContext context) =>
            {
                var user = AuthEndpoints.Authenticate(context, state);
                return user == null ? AuthEndpoints.Unauthorized() : Results.Json(new JsonArray(state.ReadTasks(user.Uid).ToArray<JsonNode>()));
            });

            app.MapGet("/tasks/{taskId}", (HttpContext context, string taskId) =>
            {
                var user = AuthEndpoints.Authenticate(context, state);
                if (user == null)
                {
                    return AuthEndpoints.Unauthorized();
                }

                var task = state.ReadTask(user.Uid, taskId);
                return task == null ? TaskNotFound(taskId) : Results.Json(task);
            });

            app.MapPost("/tasks", async (HttpContext context) =>
            {
                var user = AuthEndpoints.Authenticate(context, state);
                if (user == null)
                {
                    return AuthEndpoints.Unauthorized();
                }

                JsonObject body;
                try
                {
                    body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
                }
                catch (JsonException)
                {
                    body = null;
                }

                if (body == null)
                {
                    return AuthEndpoints.ApiError(StatusCodes.Status400BadRequest, "invalid_request", "The body must be a JSON object");
                }

                string now = ServerState.Now();
                var task = new JsonObject
                {
                    ["taskId"] = Guid.NewGuid().ToString(),
                    ["routeName"] = body["routeName"]?.DeepClone(),
                    ["status"] = "ready_for_upload",
                    ["createdAt"] = now,
                    ["updatedAt"] = now,
                    ["version"] = 1,
                    ["remainingProcessingTime"] = 0,
                    ["publishInfo"] = null,
                    ["output"] = null,
                    // what the program submitted, kept for processing
                    ["submission"] = body
                };
                state.WriteTask(user.Uid, task);
                return Results.Json(new JsonObject { ["taskId"] = (string)task["taskId"] });
            });

            app.MapGet("/tasks/{taskId}/upload-signed-url", (HttpContext context, string taskId, string resourceName, string bucketType) =>
            {
                var user = AuthEndpoints.Authenticate(context, state);
                if (user == null)
                {
                    return AuthEndpoints.Unauthorized();
                }

                if (state.ReadTask(user.Uid, taskId) == null)
                {
                    return TaskNotFound(taskId);
                }

                if ((bucketType != "input" && bucketType != "output") || string.IsNullOrEmpty(resourceName)
                    || BucketPath(state, bucketType, taskId, resourceName) == null)
                {
                    return AuthEndpoints.ApiError(StatusCodes.Status400BadRequest, "invalid_request", "Bad resourceName or bucketType");
                }

                long expires = DateTimeOffset.UtcNow.Add(SignedUrlLifetime).ToUnixTimeSeconds();
                string resourcePath = string.Join("/", resourceName.Split('/').Select(Uri.EscapeDataString));
                string url = $"{context.Request.Scheme}://{context.Request.Host}/storage/{bucketType}/{Uri.EscapeDataString(taskId)}/{resourcePath}"
                             + $"?uid={Uri.EscapeDataString(user.Uid)}&expires={expires}"
                             + $"&signature={Sign(state, bucketType, taskId, resourceName, user.Uid, expires)}";
                return Results.Json(new JsonObject { ["url"] = url });
            });

            app.MapPost("/tasks/{taskId}/upload-completed", (HttpContext context, string taskId) =>
            {
                var user = AuthEndpoints.Authenticate(context, state);
                if (user == null)
                {
                    return AuthEndpoints.Unauthorized();
                }

                var task = state.ReadTask(user.Uid, taskId);
                if (task == null)
                {
                    return TaskNotFound(taskId);
                }

                // processed at once: the outputs are made from the uploaded files (TaskProcessing)
                try
                {
                    TaskProcessing.Process(state, task, $"{context.Request.Scheme}://{context.Request.Host}/ugc-cdn");
                    task["status"] = "success";
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException
                                          || e is FormatException || e is System.Xml.XmlException || e is InvalidOperationException)
                {
                    Console.Error.WriteLine($"Processing of task {taskId} failed: {e.Message}");
                    task["status"] = "failed";
                }

                task["updatedAt"] = ServerState.Now();
                state.WriteTask(user.Uid, task);
                return Results.Json(task);
            });

            // PublishProjectApiGatewayOperation: a processed task becomes a route (new routeId, private community content).
            app.MapPost("/tasks/{taskId}/publish", (HttpContext context, string taskId) =>
            {
                var user = AuthEndpoints.Authenticate(context, state);
                if (user == null)
                {
                    return AuthEndpoints.Unauthorized();
                }

                var task = state.ReadTask(user.Uid, taskId);
                if (task == null)
                {
                    return TaskNotFound(taskId);
                }

                if (task["publishInfo"] is JsonObject published)
                {
                    return Results.Json(new JsonObject { ["routeId"] = (int)published["routeId"] });
                }

                if ((string)task["status"] != "success")
                {
                    return AuthEndpoints.ApiError(StatusCodes.Status409Conflict, "task_not_processed", "Task " + taskId + " is not processed");
                }

                int routeId;
                lock (state.Sync)
                {
                    routeId = Directory.GetDirectories(state.TasksDir).SelectMany(d => state.ReadTasks(Path.GetFileName(d)))
                                  .Select(t => t["publishInfo"] is JsonObject p ? (int)p["routeId"] : 0).DefaultIfEmpty(0).Max() + 1;
                    task["status"] = "published";
                    task["updatedAt"] = ServerState.Now();
                    task["publishInfo"] = new JsonObject
                    {
                        ["routeId"] = routeId,
                        ["publishedAt"] = ServerState.Now(),
                        ["routeDetailUrl"] = $"{context.Request.Scheme}://{context.Request.Host}/routes/{routeId}",
                        ["accessibility"] = "private",
                        ["contentSource"] = "community",
                        ["active"] = true
                    };
                    state.WriteTask(user.Uid, task);
                }

                return Results.Json(new JsonObject { ["routeId"] = routeId });
            });

            // SetProjectAccessApiGatewayOperation: body {"accessibility", "contentSource"} of a published task.
            app.MapPut("/tasks/{taskId}/access", async (HttpContext context, string taskId) =>
            {
                var user = AuthEndpoints.Authenticate(context, state);
                if (user == null)
                {
                    return AuthEndpoints.Unauthorized();
                }

                var task = state.ReadTask(user.Uid, taskId);
                if (task == null)
                {
                    return TaskNotFound(taskId);
                }

                JsonObject body;
                try
                {
                    body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
                }
                catch (JsonException)
                {
                    body = null;
                }

                string access = (string)body?["accessibility"];
                string source = (string)body?["contentSource"];
                if (!(task["publishInfo"] is JsonObject publishInfo) || !new[] { "private", "protected", "public" }.Contains(access)
                    || !new[] { "community", "official" }.Contains(source))
                {
                    return AuthEndpoints.ApiError(StatusCodes.Status400BadRequest, "invalid_request", "Task not published or bad access values");
                }

                publishInfo["accessibility"] = access;
                publishInfo["contentSource"] = source;
                task["updatedAt"] = ServerState.Now();
                state.WriteTask(user.Uid, task);
                return Results.Json(task);
            });

            // The page publishInfo.routeDetailUrl names (opened in the browser).
            app.MapGet("/routes/{routeId:int}", (int routeId) =>
            {
                var task = Directory.GetDirectories(state.TasksDir).SelectMany(d => state.ReadTasks(Path.GetFileName(d)))
                    .FirstOrDefault(t => t["publishInfo"] is JsonObject p && (int)p["routeId"] == routeId);
                return task == null
                    ? Results.NotFound()
                    : Results.Text($"Route {routeId}: {(string)task["routeName"]} ({(string)task["publishInfo"]["accessibility"]})\n");
            });

            // The signed upload URL: no Authorization, the query signature stands for it.
            app.MapPut("/storage/{bucketType}/{taskId}/{**resource}",
                async (HttpContext context, string bucketType, string taskId, string resource, string uid, long expires, string signature) =>
                {
                    if (expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                        || signature != Sign(state, bucketType, taskId, resource, uid, expires))
                    {
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    }

                    string file = BucketPath(state, bucketType, taskId, resource);
                    var task = state.ReadTask(uid, taskId);
                    if (file == null || task == null)
                    {
                        return Results.NotFound();
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    await using (var stream = File.Create(file))
                    {
                        await context.Request.Body.CopyToAsync(stream);
                    }

                    if (bucketType == "input" && (string)task["status"] == "ready_for_upload")
                    {
                        task["status"] = "data_uploading";
                    }

                    task["updatedAt"] = ServerState.Now();
                    state.WriteTask(uid, task);
                    return Results.Ok();
                });
        }

        // Uploads to the output bucket are what the output CDN (UGCCdnUrl) serves.
        private static string BucketPath(ServerState state, string bucketType, string taskId, string resource)
        {
            string root = bucketType == "output" ? state.OutputDir : bucketType == "input" ? state.InputDir : null;
            if (root == null || ServerState.SafePath(root, taskId) == null)
            {
                return null;
            }

            return ServerState.SafePath(Path.Combine(root, taskId), resource);
        }

        private static string Sign(ServerState state, string bucketType, string taskId, string resource, string uid, long expires)
        {
            using var hmac = new HMACSHA256(state.Secret);
            return Jwt.Base64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes($"PUT\n{bucketType}\n{taskId}\n{resource}\n{uid}\n{expires}")));
        }

        private static IResult TaskNotFound(string taskId) =>
            AuthEndpoints.ApiError(StatusCodes.Status404NotFound, "task_not_found", "No task " + taskId);
    }
}
