/*
 * GETs /auth/restore on AppConfig.BffTykApiUrl with the persistence token in the "token" query
 * parameter, returning the custom token that ExchangeCustomTokenOperation later trades for an
 * OAuth2 token. It is always created with CancellationToken.None.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.Auth.Model;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Settings;

namespace Sydenor.Backend.Auth.Api
{
    public sealed class UserRestoreTokenOperation : BaseHttpApiOperation<UserRestoreApiResponse>
    {
        private const string RestoreTokenPath = "/auth/restore";

        public UserRestoreTokenOperation(string persistenceToken) : base(HttpMethod.Get,
                                                                                  AppConfig.BffTykApiUrl,
                                                                                  RestoreTokenPath,
                                                                                  HttpCompletionOption.ResponseContentRead,
                                                                                  CancellationToken.None)
        {
            AppendQueryParam("token", persistenceToken);
        }

        /// <summary>
        /// Each run of the delegate builds its own request on the caller's client.
        /// </summary>
        public async Task<UserRestoreApiResponse> SendDirectlyAsync(HttpClient client) =>
            await SendAsync(() => client.SendAsync(CreateRequest()));
    }
}
