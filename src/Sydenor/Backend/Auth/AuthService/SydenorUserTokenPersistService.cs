/*
 * Talks to the backend to persist a session, get it back and refresh access tokens.
 * GetPersistToken trades an access token for a persistence token. GetRestoredUser trades a
 * persistence token for a custom token and then exchanges that at the token endpoint for a full
 * OAuth2 token. Refresh trades a refresh token for a new OAuth2 token. All calls share one
 * HttpClient created at construction.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Sydenor.Backend.Auth.Api;
using Sydenor.Backend.Auth.OAuth2;
using Sydenor.Backend.Http;
using Sydenor.Backend.Settings;
using SydenorLib.Logging;

namespace Sydenor.Backend.Auth.AuthService
{
    public class SydenorUserTokenPersistService : IUserPersistService, IUserRefreshService
    {
        private readonly HttpClient httpClient;
        private readonly IOauthTokenOperationDataFactory tokenOperationDataFactory;
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private static bool IsDebugLoggingEnabled => Log.IsDebugEnabled && AppConfig.DebugUserAuth;
        
        public SydenorUserTokenPersistService(IHttpClientFactory httpClientFactory, IOauthTokenOperationDataFactory tokenOperationDataFactory)
        {
            if (httpClientFactory == null)
            {
                throw new ArgumentNullException(nameof(httpClientFactory));
            }
            
            // A single client from CreateWithUA serves every operation this service sends.
            httpClient = httpClientFactory.CreateWithUA();
            this.tokenOperationDataFactory = tokenOperationDataFactory ??
                                             throw new ArgumentNullException(nameof(tokenOperationDataFactory));
        }

        /// <summary>
        /// Any failure is logged as a warning and yields null, including a null argument, which
        /// fails on reading AccessToken inside the try; callers must treat null as no persistence
        /// token.
        /// </summary>
        public async Task<string> GetPersistToken(OAuth2Token oAuth2Token)
        {
            if (IsDebugLoggingEnabled)
            {
                Log.Debug("Auth - Try to get persistence token [ExpiredAt: {ExpiredAt}]", oAuth2Token?.ExpiredAt);
            }

            try
            {
                var operation = new UserPersistenceTokenOperation(oAuth2Token.AccessToken);
                var authResponse = await operation.SendDirectlyAsync(httpClient);
                if (IsDebugLoggingEnabled)
                {
                    Log.Debug("Auth - Access token has been persisted [HasPersistenceToken: {HasPersistenceToken}]", authResponse?.PersistenceToken != null);
                }
                
                return authResponse?.PersistenceToken;
            }
            catch (Exception e)
            {
                Log.Warn(e, "Auth - Persistence token cannot be loaded, cause: {Message}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Any failure in either step is logged and returns null instead of throwing.
        /// </summary>
        public async Task<OAuth2Token> GetRestoredUser(string persistToken)
        {
            if (IsDebugLoggingEnabled)
            {
                Log.Debug("Auth - Try to restore access token [HasPersistenceToken: {HasPersistenceToken}]", !string.IsNullOrEmpty(persistToken));
            }

            try
            {
                var restoreCustomTokenOperation = new UserRestoreTokenOperation(persistToken);
                var restoreCustomTokenResponse = await restoreCustomTokenOperation.SendDirectlyAsync(httpClient);
                // A missing response or an empty custom token ends the restore with null before
                // any exchange call.
                if (string.IsNullOrEmpty(restoreCustomTokenResponse?.CustomToken))
                {
                    return null;
                }

                var exchangeCustomTokenOperation = new ExchangeCustomTokenOperation(restoreCustomTokenResponse.CustomToken,
                                                                                    tokenOperationDataFactory);
                return await exchangeCustomTokenOperation.SendDirectlyAsync(httpClient);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Auth - User restore failed, cause: {Message}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Unlike the other two methods this one catches nothing, so network and parsing exceptions
        /// reach SydenorOAuthTokenService's refresh paths, which handle them.
        /// </summary>
        public async Task<OAuth2Token> Refresh(string refreshToken, CancellationToken ct)
        {
            var operation = new RefreshAccessTokenOperation(refreshToken, tokenOperationDataFactory, ct);
            return await operation.SendDirectlyAsync(httpClient);
        }
    }
}
