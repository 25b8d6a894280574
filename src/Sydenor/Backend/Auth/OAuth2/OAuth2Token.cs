using System;
using Sydenor.Backend.Auth.Model;

namespace Sydenor.Backend.Auth.OAuth2
{
    /// <summary>
    /// Access and refresh token pair of the signed-in user, with the UTC time the access token expires at.
    /// </summary>
    public class OAuth2Token
    {
        public OAuth2Token(OAuthTokenApiResponse response)
        {
            AccessToken = response.AccessToken;
            RefreshToken = response.RefreshToken;
            ExpiredAt = DateTime.UtcNow.AddSeconds(response.ExpiresIn);
        }

        public string AccessToken { get; }

        public string RefreshToken { get; }

        public DateTime ExpiredAt { get; }

        public bool IsAccessTokenValid()
        {
            return !string.IsNullOrEmpty(AccessToken) && !IsExpiredNow();
        }

        public bool IsExpiredNow()
        {
            return DateTime.UtcNow >= ExpiredAt;
        }
    }
}
