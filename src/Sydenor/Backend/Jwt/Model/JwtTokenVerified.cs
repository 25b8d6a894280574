/*
 * Claim-check outcome for a decoded token; the flags default to false and IsValid requires all
 * four, so any check left unset counts as failed.
 */
namespace Sydenor.Backend.Jwt.Model
{
    public class JwtTokenVerified
    {
        public JwtTokenVerified(JwtToken jwtToken)
        {
            JwtToken = jwtToken;
        }

        public JwtToken JwtToken { get; }

        public bool IsValidExpirationDate { get; set; }

        public bool IsValidNotBeforeDate { get; set; }

        public bool IsValidIssuer { get; set; }

        public bool IsValidAudience { get; set; }

        public bool IsValid => IsValidIssuer && IsValidAudience && IsValidExpirationDate && IsValidNotBeforeDate;
    }
}
