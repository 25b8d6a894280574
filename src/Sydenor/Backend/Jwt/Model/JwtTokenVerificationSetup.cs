/*
 * Verification options: the time checks are on by default and can be turned off, while the
 * audience and issuer checks turn on only when an expected value is set.
 */
namespace Sydenor.Backend.Jwt.Model
{
    public class JwtTokenVerificationSetup
    {
        public JwtTokenVerificationSetup()
        {
            VerifyByExpirationDate = true;
            VerifyByNotBeforeDate = true;
        }

        public bool VerifyByExpirationDate { get; set; }

        public bool VerifyByNotBeforeDate { get; set; }

        public string ExpectedAudience { get; set; }

        public bool VerifyByAudience => !string.IsNullOrEmpty(ExpectedAudience);

        public string ExpectedIssuer { get; set; }

        public bool VerifyByIssuer => !string.IsNullOrEmpty(ExpectedIssuer);
    }
}
