/*
 * Parses a compact JWT into header, payload and signature, then checks the signature with the
 * encoder named by the header's "alg" value. It then evaluates the exp, nbf, aud and iss claims
 * into flags on a JwtTokenVerified. A bad signature throws a SecurityException, while failed claim
 * checks only clear flags, so callers must read IsValid. DecodeAndVerify chains Decode and Verify.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;

namespace Sydenor.Backend.Jwt
{
    using Model;
    using SydenorLib.ThirdParty.SystemTextJson;
    using Utils;

    public class JwtTokenDataProvider : IJwtTokenDataProvider
    {
        public JwtToken Decode(string token)
        {
            // Empty segments still count, so "a.b." splits into three parts and then fails when
            // the empty signature reaches Base64UrlDecode.
            var tokenParts = token.Split('.');
            if (tokenParts.Length != 3)
            {
                throw new ArgumentException($"Token must consist from 3 delimited by dot parts");
            }

            string rawHeader = tokenParts[0];
            string rawPayload = tokenParts[1];
            byte[] signData = JwtHelper.Base64UrlDecode(tokenParts[2]);

            var rawDecodedHeader = Encoding.UTF8.GetString(JwtHelper.Base64UrlDecode(rawHeader));
            var rawDecodedPayload = Encoding.UTF8.GetString(JwtHelper.Base64UrlDecode(rawPayload));

            var header = JsonUtils.ToObject<Dictionary<string, object>>(rawDecodedHeader);
            var payload = JsonUtils.ToObject<Dictionary<string, object>>(rawDecodedPayload);

            // The signed bytes are rebuilt from the original base64url text, not from
            // re-serialized JSON, so they match byte for byte the string JwtTokenProvider signed.
            var rawData = Encoding.UTF8.GetBytes(rawHeader + "." + rawPayload);

            return new JwtToken(token, header, payload, signData, rawData);
        }

        public JwtTokenVerified Verify(JwtToken token, object key, JwtTokenVerificationSetup verificationSetup)
        {
            // The "alg" value is matched against each encoder's EncoderAlgorithmId, so HS256
            // tokens carry the XML-signature URI that Hs256JwtTokenEncoder declares rather than
            // "HS256"; the key must be the type that encoder casts to.
            var encoder = JwtTokenEncoderFactory.GetEncoder((string)token.Header["alg"]);
            if (!encoder.Verify(key, token.RawData, token.SignData))
            {
                throw new SecurityException($"Invalid signature..");
            }

            return VerifyPayload(token, verificationSetup);
        }

        private static JwtTokenVerified VerifyPayload(JwtToken token, JwtTokenVerificationSetup verificationSetup)
        {
            var verifiedResult = new JwtTokenVerified(token);
            // With the check on, a missing or null claim leaves the flag false. The comparison is
            // strict: with exp 1000 and UnixTime 1000, the token counts as expired.
            if (verificationSetup.VerifyByExpirationDate)
            {
                verifiedResult.IsValidExpirationDate = false;
                if (token.Payload.ContainsKey("exp") && token.Payload["exp"] != null)
                {
                    var exp = SafelyUnpackInt(token, "exp");

                    if (DateTimeUtils.UnixTime < exp)
                    {
                        verifiedResult.IsValidExpirationDate = true;
                    }
                }
            }
            else
            {
                verifiedResult.IsValidExpirationDate = true;
            }

            if (verificationSetup.VerifyByNotBeforeDate)
            {
                verifiedResult.IsValidNotBeforeDate = false;
                if (token.Payload.ContainsKey("nbf") && token.Payload["nbf"] != null)
                {
                    var nbf = SafelyUnpackInt(token, "nbf");
                    // Also strict: with UnixTime equal to nbf the flag stays false, and it turns
                    // true only once UnixTime exceeds nbf.
                    if (DateTimeUtils.UnixTime > nbf)
                    {
                        verifiedResult.IsValidNotBeforeDate = true;
                    }
                }
            }
            else
            {
                verifiedResult.IsValidNotBeforeDate = true;
            }

            if (verificationSetup.VerifyByAudience)
            {
                verifiedResult.IsValidAudience = false;
                // The claim is compared through ToString, ignoring case under the invariant
                // culture, so "App" matches an expected "app".
                if (token.Payload.ContainsKey("aud") && token.Payload["aud"] != null &&
                    string.Compare(token.Payload["aud"].ToString(),
                        verificationSetup.ExpectedAudience,
                        StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    verifiedResult.IsValidAudience = true;
                }
            }
            else
            {
                verifiedResult.IsValidAudience = true;
            }

            if (verificationSetup.VerifyByIssuer)
            {
                verifiedResult.IsValidIssuer = false;
                if (token.Payload.ContainsKey("iss") && token.Payload["iss"] != null &&
                    string.Compare(token.Payload["iss"].ToString(),
                        verificationSetup.ExpectedIssuer,
                        StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    verifiedResult.IsValidIssuer = true;
                }
            }
            else
            {
                verifiedResult.IsValidIssuer = true;
            }

            return verifiedResult;
        }

        /// <summary>
        /// Any Convert.ToInt64 failure, such as a non-numeric string, becomes a SecurityException
        /// naming the claim, so a malformed exp or nbf aborts verification instead of just clearing
        /// a flag.
        /// </summary>
        private static long SafelyUnpackInt(JwtToken token, string what)
        {
            try
            {
                return Convert.ToInt64(token.Payload[what]);
            }
            catch (Exception)
            {
                throw new SecurityException($"Claim '{what}' must be an integer.");
            }
        }

        /// <summary>
        /// Декодирует токен в объект JwtToken, и затем верифицирует его
        /// </summary>
        public JwtTokenVerified DecodeAndVerify(string token, object key, JwtTokenVerificationSetup verificationSetup)
        {
            var jwtToken = Decode(token);
            return Verify(jwtToken, key, verificationSetup);
        }
    }
}
