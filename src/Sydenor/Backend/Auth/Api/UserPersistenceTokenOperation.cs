/*
 * Asks the auth/persist endpoint on AppConfig.BffTykApiUrl, with a POST, for a persistence token
 * tied to the given access token. The access token travels as a JWT set on the request rather than
 * in a body, and the operation is built with a retry policy using exponential delay. The response
 * comes back as a UserPersistenceTokenApiResponse for SydenorUserTokenPersistService.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.Auth.Model;
using Sydenor.Backend.Http;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Settings;

namespace Sydenor.Backend.Auth.Api
{
    public sealed class UserPersistenceTokenOperation : BaseAuthHttpApiOperation<UserPersistenceTokenApiResponse>
    {
        private const string PersistenceTokenPath = "auth/persist";
        /// <summary>
        /// Kept from construction because it is only attached to the request at send time.
        /// </summary>
        private readonly string accessToken;

        public UserPersistenceTokenOperation(string accessToken, CancellationToken ct = default) : base(HttpMethod.Post,
                                                                                                        AppConfig.BffTykApiUrl,
                                                                                                        PersistenceTokenPath,
                                                                                                        HttpCompletionOption
                                                                                                           .ResponseContentRead,
                                                                                                        new RetryHttpRequestAsyncPolicy
                                                                                                               .Builder()
                                                                                                           .WithExponentialDelay(3, 2)
                                                                                                           .Build(), ct)
        {
            this.accessToken = accessToken;
        }

        public async Task<UserPersistenceTokenApiResponse> SendDirectlyAsync(HttpClient client)
        {
            // The request is built and given the token before the send delegate is created, and
            // the delegate sends that same request object.
            var request = CreateRequest();
            request.SetJwtToken(accessToken);
            return await SendAsync(() => client.SendAsync(request));
        }
    }
}
