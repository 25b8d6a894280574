/*
 * Exercises the HS256 encoder from JwtTokenEncoderFactory and the base64url helpers of JwtHelper:
 * a signature verifies only for the same key and unchanged data, and encoding drops padding and
 * decodes back.
 */
using System.Text;
using Sydenor.Backend.Jwt;
using Sydenor.Backend.Jwt.Model;
using Xunit;

namespace Sydenor.Tests
{
    public class JwtTests
    {
        [Fact]
        public void Hs256SignatureVerifiesOnlyTheSignedDataWithItsKey()
        {
            var encoder = JwtTokenEncoderFactory.GetEncoder(JwtHashAlgorithm.HS256);
            byte[] key = Encoding.UTF8.GetBytes("secret");
            byte[] data = Encoding.UTF8.GetBytes("header.payload");
            byte[] signature = encoder.Encode(key, data);

            Assert.True(encoder.Verify(key, data, signature));
            Assert.False(encoder.Verify(key, Encoding.UTF8.GetBytes("header.payloaD"), signature));
            Assert.False(encoder.Verify(Encoding.UTF8.GetBytes("other"), data, signature));
        }

        [Fact]
        public void Base64UrlHasNoPaddingAndRoundTrips()
        {
            byte[] input = { 0xfb, 0xff, 0x01, 0x02 };
            string encoded = JwtHelper.Base64UrlEncode(input);

            // Standard base64 of fb ff 01 02 is +/8BAg==; base64url replaces + and / with - and _
            // and drops the trailing padding.
            Assert.Equal("-_8BAg", encoded);
            Assert.Equal(input, JwtHelper.Base64UrlDecode(encoded));
            // A length of five leaves one character over a four-character group, which no byte
            // sequence encodes to, so decoding throws.
            Assert.Throws<System.Exception>(() => JwtHelper.Base64UrlDecode("abcde"));
        }
    }
}
