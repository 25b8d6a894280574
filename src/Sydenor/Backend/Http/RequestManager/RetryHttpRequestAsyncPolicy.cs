/*
 * Retries a send delegate until it returns a non-transient response, throws something other than a
 * network error or timeout, or runs out of attempts. The nested Builder fixes the attempt count
 * and a function that maps the attempt number to the wait before the next try. The delegate is
 * called anew for each attempt, so it has to build a fresh request every time. Cancellation of the
 * token passed in stops both the retries and the waits.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using SydenorLib.Logging;

namespace Sydenor.Backend.Http.RequestManager
{
    /// <summary>
    /// Sends a request up to <c>attempts</c> times: again after a network error, a timeout or a transient status
    /// (408, 429, 500, 502, 503, 504), waiting the policy's delay between attempts. The last outcome is returned.
    /// </summary>
    public class RetryHttpRequestAsyncPolicy : IRetryHttpRequestAsyncPolicy
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        private static readonly int[] TransientStatusCodes = { 408, 429, 500, 502, 503, 504 };

        private readonly int attempts;
        private readonly Func<int, TimeSpan> delayGenerator;

        private RetryHttpRequestAsyncPolicy(int attempts, Func<int, TimeSpan> delayGenerator)
        {
            this.attempts = attempts;
            this.delayGenerator = delayGenerator;
        }

        public bool IsNeed => attempts > 1;

        public async Task<HttpResponseMessage> SendRequest(Func<CancellationToken, Task<HttpResponseMessage>> send, CancellationToken ct)
        {
            for (var attempt = 1; ; attempt++)
            {
                // With attempts 3, attempts 1 and 2 may retry and attempt 3 is last; with attempts
                // 1 the first call is already last.
                bool last = attempt >= attempts;
                try
                {
                    HttpResponseMessage response = await send(ct).ConfigureAwait(false);
                    // On the last attempt any response is returned, transient or not; a null
                    // response is returned as it is.
                    if (last || response == null || !TransientStatusCodes.Contains((int)response.StatusCode))
                    {
                        return response;
                    }

                    Log.Info("Attempt {Attempt} of {Attempts} answered {StatusCode}, retrying", attempt, attempts, (int)response.StatusCode);
                    // The transient response is disposed before retrying, as it is not returned to
                    // anyone.
                    response.Dispose();
                }
                catch (Exception e) when (!last && !ct.IsCancellationRequested && (e is HttpRequestException || e is TimeoutException))
                {
                    // Reached only when the filter passed: not the last attempt, no cancellation,
                    // and a network error or timeout. Any other exception, or any exception on the
                    // last attempt, propagates unchanged.
                    Log.Info("Attempt {Attempt} of {Attempts} failed: {Message}, retrying", attempt, attempts, e.Message);
                }

                // Worked example with WithExponentialDelay(3, 2): after attempt 1 it waits 2 s,
                // after attempt 2 it waits 4 s, and attempt 3 returns or throws with no wait.
                TimeSpan delay = delayGenerator(attempt);
                if (delay > TimeSpan.Zero)
                {
                    // Cancelling during the wait ends the loop with a cancellation exception
                    // instead of another attempt.
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                }
            }
        }

        public class Builder
        {
            private int attempts = 1;
            private Func<int, TimeSpan> delayGenerator = _ => TimeSpan.Zero;

            /// <summary>Up to <paramref name="retryCount"/> attempts, <paramref name="delaySeconds"/> apart.</summary>
            public Builder WithConstDelay(int retryCount, int delaySeconds)
            {
                // Zero or negative counts become a single attempt, so IsNeed is false.
                attempts = Math.Max(1, retryCount);
                delayGenerator = _ => TimeSpan.FromSeconds(delaySeconds);
                return this;
            }

            /// <summary>Up to <paramref name="retryCount"/> attempts; the n-th wait is <paramref name="baseSeconds"/> × 2^(n-1) seconds.</summary>
            public Builder WithExponentialDelay(int retryCount, int baseSeconds)
            {
                attempts = Math.Max(1, retryCount);
                // The shift doubles per attempt: base 5 gives 5 s, 10 s, 20 s for attempts 1, 2,
                // 3.
                delayGenerator = attempt => TimeSpan.FromSeconds(baseSeconds * (1 << (attempt - 1)));
                return this;
            }

            public RetryHttpRequestAsyncPolicy Build()
            {
                return new RetryHttpRequestAsyncPolicy(attempts, delayGenerator);
            }
        }
    }
}
