using System;
using System.Threading;

namespace Sydenor.Backend.Http.RequestManager
{
    /// <summary>An API call that <see cref="HttpRequestManager"/> can send (again, on retry).</summary>
    public interface IHttpApiOperation
    {
        /// <summary>
        /// When null, or when IsNeed is false, the request is sent once, without the policy.
        /// </summary>
        IRetryHttpRequestAsyncPolicy RetryPolicy { get; }

        TimeSpan? Timeout { get; }

        /// <summary>A new request operation on every call: a request message can be sent only once.</summary>
        IHttpRequestOperation CreateOperation();

        /// <summary>
        /// The manager sets this to its own dispose token before creating the request operation.
        /// </summary>
        void SetCancellationToken(CancellationToken ct);

        string GetRequestId();
    }
}
