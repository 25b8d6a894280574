/*
 * Wraps one request message with its completion option and cancellation token so it can be sent
 * once through a caller's HttpClient. SendAsync checks cancellation first, then, only when
 * TokenContainer was set beforehand, fetches an access token and puts it on the request before
 * sending. Setting the container after SendAsync has started has no effect on that send.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.Auth;

namespace Sydenor.Backend.Http.RequestManager
{
    public class HttpRequestOperation : IHttpRequestOperation
    {
        private readonly HttpCompletionOption completionOption;

        public HttpRequestOperation(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken ct)
        {
            Request = request ?? throw new ArgumentNullException(nameof(request));
            this.completionOption = completionOption;
            CancellationToken = ct;
        }

        public HttpRequestMessage Request { get; }

        public CancellationToken CancellationToken { get; }

        public IOAuthTokenContainer TokenContainer { get; set; }

        public bool TryAddHeader(Func<HttpRequestHeaders, bool> addAction)
        {
            return addAction(Request.Headers);
        }

        public async Task<HttpResponseMessage> SendAsync(HttpClient client)
        {
            // Fails before the token fetch and the network call when the caller has already
            // cancelled.
            CancellationToken.ThrowIfCancellationRequested();
            if (TokenContainer != null)
            {
                // The token is fetched at send time, not when the operation is built.
                Request.SetJwtToken(await TokenContainer.GetAccessTokenAsync().ConfigureAwait(false));
            }

            return await client.SendAsync(Request, completionOption, CancellationToken).ConfigureAwait(false);
        }
    }
}
