using System;

namespace Sydenor.Backend.Auth.OAuth2
{
    /// <summary>
    /// OAuth2 error "invalid_grant": wrong credentials, or a refresh token that is no longer valid.
    /// </summary>
    public class OAuth2InvalidGrantException : Exception
    {
        public OAuth2InvalidGrantException(string error, string description) : base(description ?? error)
        {
            Error = error;
        }

        public string Error { get; }
    }
}
