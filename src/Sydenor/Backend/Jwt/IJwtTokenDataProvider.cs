using Sydenor.Backend.Jwt.Model;

namespace Sydenor.Backend.Jwt
{
    /// <summary>
    /// Very basic JWT utility to allow decode and verify only - the header, payload and signature separated by '.'
    /// </summary>
    public interface IJwtTokenDataProvider
    {
        /// <summary>
        /// Decode a JWT token into a simple JSON object given in the token payload.  Ignores signature and expiry.
        /// </summary>
        JwtToken Decode(string token);

        /// <summary>
        /// Verify using the specified key and algorithm, if the signature and/or expiry 
        /// in the token payload do not verify a 'JwtTokenException' will be thrown.
        /// </summary>
        JwtTokenVerified Verify(JwtToken token, object key, JwtTokenVerificationSetup verificationSetup);

        /// <summary>
        /// Decode and verify using the specified key and algorithm, and time if provided.  If the signature and/or expiry 
        /// in the token payload do not verify a 'JwtTokenException' will be thrown.
        /// </summary>
        JwtTokenVerified DecodeAndVerify(string token, object key, JwtTokenVerificationSetup verificationSetup);
    }
}
