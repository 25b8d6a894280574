/*
 * Logs a user in with email and password against the token endpoint. One HttpClient is created
 * from the factory at construction and reused for every login, and both dependencies are checked
 * for null up front.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Sydenor.Backend.Auth.Api;
using Sydenor.Backend.Auth.OAuth2;
using Sydenor.Backend.Http;

namespace Sydenor.Backend.Auth.AuthService
{
    public class SydenorAuthAdapter : IAuthAdapter
    {
        private readonly HttpClient httpClient;
        private readonly IOauthTokenOperationDataFactory tokenOperationDataFactory;

        public SydenorAuthAdapter(IHttpClientFactory factory, IOauthTokenOperationDataFactory tokenOperationDataFactory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }

            httpClient = factory.Create();
            this.tokenOperationDataFactory = tokenOperationDataFactory ??
                                             throw new ArgumentNullException(nameof(tokenOperationDataFactory));
        }

        public async Task<OAuth2Token> LoginByUserCredentialsAsync(string email, string password)
        {
            // The email goes in as the OAuth username; a new operation is built for each login.
            var operation = new GetAccessTokenOperation(email, password, tokenOperationDataFactory);
            return await operation.SendDirectlyAsync(httpClient);
        }
    }
}
