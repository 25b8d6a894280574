using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend.Http.RequestManager
{
    public interface IRetryHttpRequestAsyncPolicy
    {
        /// <summary>True when the policy allows more than one attempt.</summary>
        bool IsNeed { get; }

        /// <summary>
        /// send is called once per attempt and must build a new request each time.
        /// </summary>
        Task<HttpResponseMessage> SendRequest(Func<CancellationToken, Task<HttpResponseMessage>> send, CancellationToken ct);
    }
}
