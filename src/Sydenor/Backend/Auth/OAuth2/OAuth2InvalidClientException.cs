using System;

namespace Sydenor.Backend.Auth.OAuth2
{
    /// <summary>
    /// OAuth2 error "invalid_client": the server no longer accepts this app (version).
    /// </summary>
    public class OAuth2InvalidClientException : Exception
    {
        public OAuth2InvalidClientException(string error, string description) : base(description ?? error)
        {
            Error = error;
        }

        public string Error { get; }
    }
}
