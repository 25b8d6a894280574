/*
 * Maps the two supported algorithms, HS256 and RS256, to shared encoder instances, looked up by
 * enum when signing or by the header's algorithm id string when verifying.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydenor.Backend.Jwt
{
    using Encoders;
    using Model;

    public static class JwtTokenEncoderFactory
    {
        /// <summary>
        /// One instance per algorithm is reused across all calls; the encoders shown keep no
        /// per-call state.
        /// </summary>
        private static readonly Dictionary<JwtHashAlgorithm, IJwtTokenEncoder> Algorithms =
            new Dictionary<JwtHashAlgorithm, IJwtTokenEncoder>
            {
                { JwtHashAlgorithm.HS256, new Hs256JwtTokenEncoder() },
                { JwtHashAlgorithm.RS256, new Rs256JwtTokenEncoder() }
            };

        public static IJwtTokenEncoder GetEncoder(JwtHashAlgorithm algorithm)
        {
            if (Algorithms.ContainsKey(algorithm))
            {
                return Algorithms[algorithm];
            }
            throw new ArgumentException($"Algorithm: {algorithm} is not supported", nameof(algorithm));
        }

        public static IJwtTokenEncoder GetEncoder(string algorithmId)
        {
            // SingleOrDefault throws if two encoders ever share an id; a null or unknown id falls
            // through to the ArgumentException.
            var encoder = Algorithms.Values.SingleOrDefault(a => a.EncoderAlgorithmId == algorithmId);
            if (encoder == null)
            {
                throw new ArgumentException($"Algorithm with ID: {algorithmId} is not supported", nameof(algorithmId));
            }

            return encoder;
        }
    }
}
