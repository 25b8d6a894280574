/*
 * Builds an encoded JWT string from payload data, a JwtTokenSetup and a signing key. The three
 * overloads take extra headers plus a payload dictionary, a payload dictionary alone, or a payload
 * object.
 */
using System.Collections.Generic;
using Sydenor.Backend.Jwt.Model;

namespace Sydenor.Backend.Jwt
{
    public interface IJwtTokenProvider
    {
        string Encode(
            IDictionary<string, object> extraHeaders,
            IDictionary<string, object> customPayload,
            JwtTokenSetup setup,
            object key
        );

        string Encode(
            IDictionary<string, object> customPayload,
            JwtTokenSetup setup,
            object key
        );

        string Encode(
            object customPayloadObject,
            JwtTokenSetup setup,
            object key
        );
    }
}
