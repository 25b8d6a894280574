/*
 * Base for JWT signature algorithms: subclasses supply the byte-level Encode, while this class
 * turns string input into UTF-8 bytes and verifies by recomputing the signature and comparing it
 * in fixed time.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Sydenor.Backend.Jwt.Encoders
{
    public abstract class BaseJwtTokenEncoder : IJwtTokenEncoder
    {
        public string Name { get; }

        public string EncoderAlgorithmId { get; }

        public BaseJwtTokenEncoder(string name, string algorithmId)
        {
            Name = name;
            EncoderAlgorithmId = algorithmId;
        }

        public byte[] Encode(object key, string value)
        {
            return Encode(key, Encoding.UTF8.GetBytes(value));
        }

        public abstract byte[] Encode(object key, byte[] value);

        /// <summary>
        /// Rs256JwtTokenEncoder overrides this with RSA's own verify; FixedTimeEquals returns false
        /// when the lengths differ and otherwise compares every byte.
        /// </summary>
        public virtual bool Verify(object key, byte[] rawData, byte[] signedData)
        {
            var computed = Encode(key, rawData);
            return CryptographicOperations.FixedTimeEquals(signedData, computed);
        }
    }
}
