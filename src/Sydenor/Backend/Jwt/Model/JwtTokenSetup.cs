/*
 * Signing options: the hash algorithm plus optional claims, where null dates and empty strings
 * leave exp, nbf, iss or aud out of the payload.
 */
using System;

namespace Sydenor.Backend.Jwt.Model
{
    public class JwtTokenSetup
    {
        public DateTime? NotBefore { get; set; }

        public DateTime? Expired { get; set; }

        public string Issuer { get; set; }

        public string Audience { get; set; }

        public JwtHashAlgorithm HashAlgorithm { get; set; }
    }
}
