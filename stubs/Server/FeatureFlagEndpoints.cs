// Stand-in for the remote services the program calls, written from the program's calls in src/:
// the BFF feature flags that FeatureFlagManager asks for through IBffFeatureFlagClient (base URL AppConfig.BffApiUrl).
// Route and body as ArApp.Bff.Client.BffFeatureFlagClient sends them (POST feature-flags/details, camelCase
// {contexts, flagKeys}); the answer has the fields of FeatureFlagDetailContractData (flag, value, inExperiment).
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Sydenor.Server
{
    public static class FeatureFlagEndpoints
    {
        public static void Map(WebApplication app, ServerState state)
        {
            // Body {"contexts": [{"kind", "key", "attributes"}], "flagKeys": [...]}; answers the requested flags the user has.
            app.MapPost("/feature-flags/details", async (HttpContext context) =>
            {
                var body = await ReadBody(context);
                if (body == null)
                {
                    return AuthEndpoints.ApiError(StatusCodes.Status400BadRequest, "invalid_request", "The body must be a JSON object");
                }

                var flags = state.FlagsOf(FindUser(context, state, body));
                var keys = (body["flagKeys"] as JsonArray)?.Select(k => (string)k).ToList() ?? flags.Keys.ToList();
                var details = new JsonArray();
                foreach (var key in keys.Where(flags.ContainsKey))
                {
                    details.Add(Detail(key, flags[key]));
                }

                return Results.Json(details);
            });
        }

        // The signed-in user (Bearer token) or else the user whose uid is the key of the "user" context.
        private static UserRecord FindUser(HttpContext context, ServerState state, JsonObject body)
        {
            var user = AuthEndpoints.Authenticate(context, state);
            if (user != null)
            {
                return user;
            }

            var userContext = (body["contexts"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(c => (string)c["kind"] == "user");
            return userContext == null ? null : state.FindByUid((string)userContext["key"]);
        }

        private static JsonObject Detail(string flag, JsonNode value) => new JsonObject
        {
            ["flag"] = flag,
            ["value"] = value?.DeepClone(),
            ["inExperiment"] = false
        };

        private static async System.Threading.Tasks.Task<JsonObject> ReadBody(HttpContext context)
        {
            try
            {
                return await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
