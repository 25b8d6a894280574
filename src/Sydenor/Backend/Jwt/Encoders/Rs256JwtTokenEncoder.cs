/*
 * RSA-SHA256 signing with PKCS#1 v1.5 padding; the key object must be an RSAParameters value,
 * imported into a new provider on each call, and verification uses VerifyData instead of
 * recomputing a signature.
 */
using System.Security.Cryptography;

namespace Sydenor.Backend.Jwt.Encoders
{
    public class Rs256JwtTokenEncoder : BaseJwtTokenEncoder
    {
        public Rs256JwtTokenEncoder() : base("RSACryptoServiceProvider", "RS256")
        {

        }

        public override byte[] Encode(object key, byte[] value)
        {
            using (var rsaProvider = new RSACryptoServiceProvider())
            {
                rsaProvider.ImportParameters((RSAParameters)key);

                var computed = rsaProvider.SignData(value, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return computed;
            }
        }

        public override bool Verify(object key, byte[] rawData, byte[] signedData)
        {
            using (var rsaProvider = new RSACryptoServiceProvider())
            {
                // Verification needs only the modulus and exponent, so public-only RSAParameters
                // work here, while Encode needs the private parts as well.
                rsaProvider.ImportParameters((RSAParameters)key);

                var computed = rsaProvider.VerifyData(rawData, signedData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return computed;
            }
        }
    }
}
