// Stand-in for the remote services the program calls, written from the program's calls in src/:
// the sign-in server (POST /oauth/token, BaseTokenOperation and its subclasses, base URL AppConfig.SydenorApiUrl) and the
// BFF "remember me" calls (POST auth/persist, UserPersistenceTokenOperation; GET /auth/restore?token=,
// UserRestoreTokenOperation; base URL AppConfig.BffTykApiUrl).
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Sydenor.Server
{
    public static class AuthEndpoints
    {
        private const string Issuer = "sydenor-server-stand-in";
        private const string CustomTokenUse = "custom";
        private static readonly TimeSpan CustomTokenLifetime = TimeSpan.FromHours(1);

        public static void Map(WebApplication app, ServerState state)
        {
            app.MapPost("/oauth/token", async (HttpRequest request) =>
            {
                JsonObject body;
                try
                {
                    // The body is read only as JSON, so a form-encoded body, which is how OAuth
                    // 2.0 sends token requests, fails to parse here and gets invalid_request.
                    body = await JsonNode.ParseAsync(request.Body) as JsonObject;
                }
                catch (JsonException)
                {
                    body = null;
                }

                if (body == null)
                {
                    return OAuthError("invalid_request", "The body must be a JSON object");
                }

                string grantType = (string)body["grant_type"];
                string refreshToken = null;
                UserRecord user;
                switch (grantType)
                {
                    case "password":
                        user = state.FindByEmail((string)body["username"]);
                        if (user == null || user.Password != (string)body["password"])
                        {
                            return OAuthError("invalid_grant", "Invalid email or password");
                        }
                        break;
                    case "refresh_token":
                        // Refresh tokens stay valid (no rotation), as Firebase does.
                        refreshToken = (string)body["refresh_token"] ?? string.Empty;
                        string uid = state.UpdateTokens(t => t.RefreshTokens.TryGetValue(refreshToken, out var owner) ? owner : null);
                        user = uid == null ? null : state.FindByUid(uid);
                        if (user == null)
                        {
                            return OAuthError("invalid_grant", "Invalid refresh token");
                        }
                        break;
                    default:
                        // Unlike an OAuth 2.0 server, which answers unsupported_grant_type to a
                        // grant type it does not know, this stub treats any other grant_type,
                        // including a missing one, as a custom-token sign-in whenever custom_token
                        // or subject_token is present.
                        string customToken = (string)body["custom_token"] ?? (string)body["subject_token"];
                        if (customToken == null)
                        {
                            return OAuthError("unsupported_grant_type", "Unsupported grant type: " + grantType);
                        }

                        var claims = Jwt.Verify(customToken, state.Secret);
                        user = claims != null && (string)claims["token_use"] == CustomTokenUse ? state.FindByUid((string)claims["uid"]) : null;
                        if (user == null)
                        {
                            return OAuthError("invalid_grant", "Invalid custom token");
                        }
                        break;
                }

                return Results.Json(IssueTokens(state, user, refreshToken));
            });

            app.MapPost("/auth/persist", (HttpContext context) =>
            {
                var user = Authenticate(context, state);
                if (user == null)
                {
                    return Unauthorized();
                }

                string token = ServerState.NewToken();
                state.UpdateTokens(t => t.PersistenceTokens[token] = user.Uid);
                return Results.Json(new JsonObject { ["persistenceToken"] = token });
            });

            app.MapGet("/auth/restore", (string token) =>
            {
                string uid = state.UpdateTokens(t => t.PersistenceTokens.TryGetValue(token ?? string.Empty, out var owner) ? owner : null);
                if (uid == null || state.FindByUid(uid) == null)
                {
                    return ApiError(StatusCodes.Status401Unauthorized, "invalid_token", "Unknown persistence token");
                }

                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var claims = new JsonObject
                {
                    ["iss"] = Issuer, ["uid"] = uid, ["token_use"] = CustomTokenUse, ["iat"] = now,
                    ["exp"] = now + (long)CustomTokenLifetime.TotalSeconds
                };
                return Results.Json(new JsonObject { ["customToken"] = Jwt.Sign(claims, state.Secret) });
            });
        }

        // The user named by a valid access token in "Authorization: Bearer <token>", else null.
        public static UserRecord Authenticate(HttpContext context, ServerState state)
        {
            string header = context.Request.Headers.Authorization.ToString();
            const string scheme = "Bearer ";
            if (!header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var claims = Jwt.Verify(header.Substring(scheme.Length).Trim(), state.Secret);
            if (claims == null || claims["token_use"] != null)
            {
                return null;
            }

            return state.FindByUid((string)claims["user_id"]);
        }

        public static IResult Unauthorized() =>
            Results.Json(new JsonObject { ["error"] = "invalid_token", ["error_description"] = "Access token is missing, invalid or expired" },
                statusCode: StatusCodes.Status401Unauthorized);

        public static IResult ApiError(int status, string code, string message) =>
            Results.Json(new JsonObject { ["code"] = code, ["message"] = message }, statusCode: status);

        private static JsonObject IssueTokens(ServerState state, UserRecord user, string refreshToken)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long lifetime = (long)state.AccessTokenLifetime.TotalSeconds;
            var claims = new JsonObject
            {
                ["iss"] = Issuer, ["sub"] = user.Uid, ["user_id"] = user.Uid, ["email"] = user.Email, ["name"] = user.Name,
                ["iat"] = now, ["exp"] = now + lifetime, ["jti"] = Guid.NewGuid().ToString()
            };

            if (refreshToken == null)
            {
                refreshToken = ServerState.NewToken();
                state.UpdateTokens(t => t.RefreshTokens[refreshToken] = user.Uid);
            }

            return new JsonObject
            {
                ["token_type"] = "Bearer",
                ["access_token"] = Jwt.Sign(claims, state.Secret),
                ["refresh_token"] = refreshToken,
                ["expires_in"] = lifetime
            };
        }

        private static IResult OAuthError(string error, string description) =>
            Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, statusCode: StatusCodes.Status400BadRequest);
    }
}
