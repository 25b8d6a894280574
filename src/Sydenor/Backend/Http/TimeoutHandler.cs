/*
 * A delegating handler that reads a per-request timeout and, when one is set, sends through a
 * token linked to the caller's that the timer cancels. The two causes of cancellation are told
 * apart afterwards: if the caller's own token is not cancelled, the cancellation came from the
 * timer and is rethrown as a TimeoutException.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend.Http
{
    /// <summary>
    /// Applies the timeout set with <see cref="HttpRequestMessageExtension.SetTimeout"/> until the response headers
    /// arrive, and reports it as a <see cref="TimeoutException"/> (a caller's cancellation stays a cancellation).
    /// </summary>
    public class TimeoutHandler : DelegatingHandler
    {
        public TimeoutHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            TimeSpan? timeout = request.GetTimeout();
            // No timeout, zero, negative or infinite all mean the request is sent with the
            // caller's token alone.
            if (timeout == null || timeout.Value <= TimeSpan.Zero || timeout.Value == Timeout.InfiniteTimeSpan)
            {
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }

            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The linked source cancels when either the caller cancels or the timeout passes;
                // disposing it stops the timer.
                timeoutSource.CancelAfter(timeout.Value);
                try
                {
                    return await base.SendAsync(request, timeoutSource.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested)
                {
                    // The filter excludes the caller's own cancellation, so only a timer expiry
                    // becomes a TimeoutException, with the original exception kept as inner.
                    throw new TimeoutException($"Request {request.Method} {request.RequestUri} timed out after {timeout.Value}", e);
                }
            }
        }
    }
}
