/*
 * Base for requests that obtain OAuth2 tokens: each POSTs a JSON body to /oauth/token on
 * AppConfig.SydenorApiUrl and turns a 200 response into an OAuth2Token. Subclasses differ only in
 * the body, which IOauthTokenOperationDataFactory builds. A rejected response yields null from the
 * parsing overrides rather than an exception: a non-200 status or missing content, a token_type
 * other than Bearer, or an empty access or refresh token.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Sydenor.Backend.Auth.Model;
using Sydenor.Backend.Auth.OAuth2;
using Sydenor.Backend.Http;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Settings;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using SydenorLib.Logging;

namespace Sydenor.Backend.Auth.Api
{
    public abstract class BaseTokenOperation : BaseHttpApiOperation<OAuth2Token>
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        public const string AccessTokenUri = "/oauth/token";

        protected BaseTokenOperation(OauthTokenOperationData operationData, CancellationToken cancellationToken = default) : base(
            HttpMethod.Post,
            AppConfig.SydenorApiUrl,
            AccessTokenUri,
            HttpCompletionOption.ResponseContentRead,
            cancellationToken)
        {
            SetJsonBody(operationData);
            AcceptJsonAsResponse = true;

            ValidationHandlerBuilder.WithAuthValidators();
        }

        /// <summary>
        /// A fresh request is created inside the delegate each time it runs, and it is sent on the
        /// caller's client.
        /// </summary>
        public async Task<OAuth2Token> SendDirectlyAsync(HttpClient client) =>
            await SendAsync(() => client.SendAsync(CreateRequest()));

        protected override OAuth2Token ParseResponseData(string jsonData)
        {
            var response = JsonUtils.ToObject<OAuthTokenApiResponse>(jsonData);

            string tokenType = response.TokenType;
            // The comparison ignores case, so "bearer" passes; any other type is logged with the
            // request id and refused.
            if (!"Bearer".Equals(tokenType, System.StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn("API: {RequestId} unknown {ParamName}: {Value}", GetRequestId(), "token_type", tokenType);
                return null;
            }

            string accessToken = response.AccessToken;
            if (string.IsNullOrEmpty(accessToken))
            {
                Log.Warn("API: {RequestId} no access_token returned", GetRequestId());
                return null;
            }

            // Both tokens are required because the refresh token is what later refreshes are sent
            // with.
            string refreshToken = response.RefreshToken;
            if (string.IsNullOrEmpty(refreshToken))
            {
                Log.Warn("API: {RequestId} no refresh_token returned", GetRequestId());
                return null;
            }

            return new OAuth2Token(response);
        }

        /// <summary>
        /// Status and content are checked before handing off to the base parser, so a failed
        /// response is logged with its reason phrase and turned into null here.
        /// </summary>
        protected override async Task<OAuth2Token> ParseResponseAsync(HttpResponseMessage response)
        {
            if (response.StatusCode != HttpStatusCode.OK || response.Content == null)
            {
                Log.Warn(
                    "API: {RequestId} request failed: Status:{StatusCode} Reason:{ReasonPhrase} ContentNull:{ContentNull}",
                    GetRequestId(), response.StatusCode, response.ReasonPhrase, response.Content == null);
                return null;
            }

            return await base.ParseResponseAsync(response);
        }
    }
}
