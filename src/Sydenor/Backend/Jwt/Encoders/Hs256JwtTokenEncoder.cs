/*
 * HMAC-SHA256 signing where the key must be a byte array; since the HMAC output is deterministic,
 * the inherited Verify can recompute it and compare.
 */
using System.Security.Cryptography;

namespace Sydenor.Backend.Jwt.Encoders
{
    public class Hs256JwtTokenEncoder : BaseJwtTokenEncoder
    {
        public Hs256JwtTokenEncoder() : base("HMACSHA256", "http://www.w3.org/2001/04/xmldsig-more#hmac-sha256")
        {

        }

        public override byte[] Encode(object key, byte[] value)
        {
            using (var hmAcsha256 = new HMACSHA256((byte[])key))
            {
                var computed = hmAcsha256.ComputeHash(value);
                return computed;
            }
        }
    }
}
