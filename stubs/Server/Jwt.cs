// Stand-in for the remote services the program calls, written from the program's calls in src/:
// HS256 JSON Web Tokens as the sign-in server issues them (the program decodes the payload and reads "user_id").
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Sydenor.Server
{
    public static class Jwt
    {
        public static string Sign(JsonObject payload, byte[] secret)
        {
            var header = new JsonObject { ["alg"] = "HS256", ["typ"] = "JWT" };
            string signingInput = Base64Url(Encoding.UTF8.GetBytes(header.ToJsonString())) + "."
                                  + Base64Url(Encoding.UTF8.GetBytes(payload.ToJsonString()));
            using var hmac = new HMACSHA256(secret);
            return signingInput + "." + Base64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(signingInput)));
        }

        // The payload of a token signed with secret and not expired, else null.
        public static JsonObject Verify(string token, byte[] secret)
        {
            var parts = (token ?? string.Empty).Split('.');
            if (parts.Length != 3)
            {
                return null;
            }

            try
            {
                var header = JsonNode.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[0])));
                if ((string)header?["alg"] != "HS256")
                {
                    return null;
                }

                using var hmac = new HMACSHA256(secret);
                var expected = hmac.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
                if (!CryptographicOperations.FixedTimeEquals(expected, Base64UrlDecode(parts[2])))
                {
                    return null;
                }

                var payload = JsonNode.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1]))) as JsonObject;
                // A payload without exp reads as 0 and is refused here, although exp is optional
                // in the JWT standard; nbf and iat are not checked.
                long exp = payload?["exp"] != null ? (long)payload["exp"] : 0;
                return exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? payload : null;
            }
            catch (Exception e) when (e is FormatException || e is System.Text.Json.JsonException || e is InvalidOperationException)
            {
                return null;
            }
        }

        public static string Base64Url(byte[] data) =>
            Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static byte[] Base64UrlDecode(string text)
        {
            string s = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
