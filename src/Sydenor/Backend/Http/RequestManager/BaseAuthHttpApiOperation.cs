/*
 * Extends the base HTTP operation with OAuth token handling. The constructor adds auth validators,
 * and CreateOperation attaches the token container and queued header actions to each request.
 * SendAsync retries once after an invalid-grant failure. The token must be set through
 * SetAuthToken or SetAuthHttpOperation before sending, because CreateOperation reads it when the
 * request is built.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.Auth;
using Sydenor.Backend.Auth.OAuth2;

namespace Sydenor.Backend.Http.RequestManager
{
    public class BaseAuthHttpApiOperation<T> : BaseHttpApiOperation<T>, IAuthApiGatewayOperation
    {
        private IOAuthTokenContainer oAuthTokenContainer;

        protected BaseAuthHttpApiOperation(HttpMethod method,
            System.Uri host,
            string endpointPath,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead,
            IRetryHttpRequestAsyncPolicy retryPolicy = null,
            CancellationToken cancellationToken = default)
            : base(method, host, endpointPath, completionOption, retryPolicy, cancellationToken)
        {
            // validation handling
            ValidationHandlerBuilder.WithAuthValidators();
        }

        public void SetAuthToken(IOAuthTokenContainer token)
        {
            oAuthTokenContainer = token;
        }

        public override IHttpRequestOperation CreateOperation()
        {
            var op = base.CreateOperation();

            op.TokenContainer = oAuthTokenContainer;

            AddAllHeaders(op); // add all actions

            return op;
        }

        public override async Task<T> SendAsync(HttpRequestManager requestManager, QueueId queueId)
        {
            // handle token invalid grant and retry
            try
            {
                return await SendAsync(() => requestManager.AddOperation(this, queueId));
            }
            catch (OAuth2InvalidGrantException)
            {
                // Without a token container there is nothing to invalidate, so the original
                // invalid-grant exception is rethrown.
                if (oAuthTokenContainer == null) throw;
                oAuthTokenContainer.InvalidateGrantToken();
                // This is the second attempt, made after the grant is invalidated. A further
                // OAuth2InvalidGrantException is not caught, so the retry happens at most once.
                return await SendAsync(() => requestManager.AddOperation(this, queueId));
            }
        }

        public void SetAuthHttpOperation(IOAuthTokenContainer token)
        {
            SetAuthToken(token);
        }

        public void SetLangHeader(string lang)
        {
            // TryParseAdd returns false on an unparsable value and leaves the header unset instead
            // of throwing. The action runs only when CreateOperation calls AddAllHeaders.
            headersAddActions.Add(h => h.AcceptLanguage.TryParseAdd(lang));
        }
    }
}
