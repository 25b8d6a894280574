using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend.Auth.AuthService
{
    /// <summary>
    /// Token source for one API operation: asks the service for a fresh token at the time the request is sent.
    /// </summary>
    public class OAuthTokenOnTimeContainer : IOAuthTokenContainer
    {
        private readonly SydenorOAuthTokenService service;
        /// <summary>
        /// The cancellation token is captured once and applies to every later call through this
        /// container.
        /// </summary>
        private readonly CancellationToken ct;

        public OAuthTokenOnTimeContainer(SydenorOAuthTokenService service, CancellationToken ct)
        {
            this.service = service;
            this.ct = ct;
        }

        public Task<string> GetAccessTokenAsync()
        {
            return service.GetAccessTokenAsync(ct);
        }

        /// <summary>
        /// Starts a forced refresh on the service without waiting for it.
        /// </summary>
        public void InvalidateGrantToken()
        {
            service.InvalidateGrantToken(ct);
        }
    }
}
