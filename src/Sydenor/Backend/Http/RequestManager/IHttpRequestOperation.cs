using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.Auth;

namespace Sydenor.Backend.Http.RequestManager
{
    /// <summary>One HTTP request ready to be sent once.</summary>
    public interface IHttpRequestOperation
    {
        /// <summary>When set, its access token is sent as <c>Authorization: Bearer</c>.</summary>
        IOAuthTokenContainer TokenContainer { get; set; }

        HttpRequestMessage Request { get; }

        /// <summary>
        /// Cancels both the wait for a queue slot and the send itself.
        /// </summary>
        CancellationToken CancellationToken { get; }

        bool TryAddHeader(Func<HttpRequestHeaders, bool> addAction);

        /// <summary>
        /// Sends Request with the given client. The caller disposes the response it returns.
        /// </summary>
        Task<HttpResponseMessage> SendAsync(HttpClient client);
    }
}
