using Sydenor.Backend.Auth.Model;

namespace Sydenor.Backend.Auth
{
    /// <summary>
    /// Builds the bodies of the OAuth2 token requests (grant type and client credentials).
    /// </summary>
    public interface IOauthTokenOperationDataFactory
    {
        /// <summary>
        /// Password grant; the other two build the refresh and custom-token exchange requests.
        /// </summary>
        OauthTokenOperationData CreateGetAccessTokenOperationData(string username, string password);

        OauthTokenOperationData CreateRefreshAccessTokenOperationData(string refreshToken);

        OauthTokenOperationData CreateExchangeCustomTokenOperationData(string customToken);
    }
}
