/*
 * Builds a signed compact JWT. The header and payload dictionaries are serialized to JSON,
 * base64url-encoded and joined with a dot, then signed with the encoder chosen by
 * setup.HashAlgorithm, and the base64url signature is appended as the third segment. The overloads
 * all lead into the four-argument Encode, and a plain object is first turned into a payload map.
 */
using System.Collections.Generic;
using System.Text;

namespace Sydenor.Backend.Jwt
{
    using Model;
    using SydenorLib.ThirdParty.SystemTextJson;
    using Utils;

    public class JwtTokenProvider : IJwtTokenProvider
    {
        public string Encode(IDictionary<string, object> extraHeaders, IDictionary<string, object> customPayload, JwtTokenSetup setup, object key)
        {
            var encoder = JwtTokenEncoderFactory.GetEncoder(setup.HashAlgorithm);

            var segments = new List<string>();
            // Copies the caller's headers so that adding alg and typ leaves them untouched; Add
            // throws if they already contain either key.
            var header = extraHeaders == null
                ? new Dictionary<string, object>()
                : new Dictionary<string, object>(extraHeaders);
            header.Add("alg", encoder.EncoderAlgorithmId);
            header.Add("typ", "JWT");
            var payload = CreatePayload(setup, customPayload);

            var headerSource = Encoding.UTF8.GetBytes(header.ToJSON());
            var payloadSource = Encoding.UTF8.GetBytes(payload.ToJSON());

            segments.Add(JwtHelper.Base64UrlEncode(headerSource));
            segments.Add(JwtHelper.Base64UrlEncode(payloadSource));

            // This exact string is what Decode later rebuilds from the first two segments and what
            // Verify checks the signature against.
            var stringToSign = string.Join(".", segments.ToArray());

            var signData = encoder.Encode(key, stringToSign);
            segments.Add(JwtHelper.Base64UrlEncode(signData));

            return string.Join(".", segments.ToArray());
        }

        public string Encode(IDictionary<string, object> customPayload, JwtTokenSetup setup, object key)
        {
            return Encode(null, customPayload, setup, key);
        }

        public string Encode(object customPayloadObject, JwtTokenSetup setup, object key)
        {
            return Encode(JwtHelper.ToDictionary(customPayloadObject), setup, key);
        }

        /// <summary>
        /// Registered claims from setup are added to a copy of the custom data; Add throws if that
        /// data already holds a key the setup also sets, and empty strings or null dates leave the
        /// claim out.
        /// </summary>
        private static Dictionary<string, object> CreatePayload(JwtTokenSetup setup, IDictionary<string, object> data)
        {
            var payload = data == null
                ? new Dictionary<string, object>()
                : new Dictionary<string, object>(data);
            if (setup != null)
            {
                if (!string.IsNullOrEmpty(setup.Audience))
                {
                    payload.Add("aud", setup.Audience);
                }
                if (!string.IsNullOrEmpty(setup.Issuer))
                {
                    payload.Add("iss", setup.Issuer);
                }
                if (setup.Expired.HasValue)
                {
                    payload.Add("exp", DateTimeUtils.ToUnixTimestamp(setup.Expired.Value));
                }
                if (setup.NotBefore.HasValue)
                {
                    payload.Add("nbf", DateTimeUtils.ToUnixTimestamp(setup.NotBefore.Value));
                }
            }

            return payload;
        }
    }
}
