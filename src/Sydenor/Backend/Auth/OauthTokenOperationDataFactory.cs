/*
 * Builds the request bodies for three OAuth2 grants: password, refresh token and custom token.
 * Each one starts in Create, which reads the client id and secret from the container on every call
 * and sets the grant type. The public method then fills only the fields its grant needs and leaves
 * the rest unset.
 */
using System;
using Sydenor.Backend.Auth.Model;

namespace Sydenor.Backend.Auth
{
    public class OauthTokenOperationDataFactory : IOauthTokenOperationDataFactory
    {
        /// <summary>
        /// Each constant is the grant_type value used by one of the factory methods below.
        /// </summary>
        public const string PasswordGrantType = "password";
        public const string RefreshTokenGrantType = "refresh_token";
        public const string CustomTokenGrantType = "custom_token";

        private readonly IClientSecretContainer clientSecretContainer;

        public OauthTokenOperationDataFactory(IClientSecretContainer clientSecretContainer)
        {
            // A null container fails here, at construction, rather than at the first request.
            this.clientSecretContainer = clientSecretContainer ?? throw new ArgumentNullException(nameof(clientSecretContainer));
        }

        public OauthTokenOperationData CreateGetAccessTokenOperationData(string username, string password)
        {
            var data = Create(PasswordGrantType);
            data.Username = username;
            data.Password = password;
            return data;
        }

        public OauthTokenOperationData CreateRefreshAccessTokenOperationData(string refreshToken)
        {
            var data = Create(RefreshTokenGrantType);
            data.RefreshToken = refreshToken;
            return data;
        }

        public OauthTokenOperationData CreateExchangeCustomTokenOperationData(string customToken)
        {
            var data = Create(CustomTokenGrantType);
            data.CustomToken = customToken;
            return data;
        }

        private OauthTokenOperationData Create(string grantType)
        {
            // Every body gets the same client credentials, whatever the grant.
            return new OauthTokenOperationData
            {
                ClientId = clientSecretContainer.GetClientId(),
                ClientSecret = clientSecretContainer.GetClientSecret(),
                GrantType = grantType
            };
        }
    }
}
