/*
 * Repeats a download request while its result is transient, waiting before each retry for a delay
 * computed from the attempt number. SendRequest keeps the attempt counter in instance state and
 * resets it before returning, so concurrent calls on one instance would share it. Only HTTP errors
 * with no code or a listed code, and network I/O errors, count as transient. Any other result ends
 * the loop at once.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend.Http.RequestManager
{
    public class DownloaderRetryPolicy
    {
        private static readonly NLog.ILogger Log = global::SydenorLib.Logging.SydenorLogger.GetLogger();

        private int FiredAttempts { get; set; }

        private int RetryCount { get; }
        private Func<int, TimeSpan> DelayGenerator { get; }

        /// <summary>
        /// Doubles the delay per attempt: attempt 1 waits 1 s, 2 waits 2 s and 3 waits 4 s. Attempt
        /// 0 or below waits nothing.
        /// </summary>
        public static readonly Func<int, TimeSpan> ExpDelayGenerator = attempt =>
            attempt < 1 ? TimeSpan.Zero : TimeSpan.FromSeconds(1 << (attempt - 1));
        /// <summary>
        /// Waits as many seconds as the attempt number, e.g. attempt 3 waits 3 s.
        /// </summary>
        public static readonly Func<int, TimeSpan> LinearDelayGenerator = attempt => (attempt < 0
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(attempt));

        public DownloaderRetryPolicy(int retryCount, Func<int, TimeSpan> delayGenerator)
        {
            // RetryCount counts retries, not calls. With 3, the handler may run up to 4 times, as
            // attempts 0 to 3.
            if (retryCount < 1)
            {
                throw new ArgumentException(
                    $"Retry count must be bigger then zero - passe value [{retryCount}]", nameof(retryCount));
            }

            RetryCount = retryCount;
            DelayGenerator = delayGenerator ?? throw new ArgumentNullException(nameof(delayGenerator));
        }

        public async Task<DownloaderResult> SendRequest(
            Func<int, CancellationToken, Task<DownloaderResult>> requestHandler,
            CancellationToken token)
        {
            DownloaderResult result = null;
            while (FiredAttempts <= RetryCount)
            {
                if (FiredAttempts > 0)
                {
                    try
                    {
                        // Cancellation during the wait ends the loop with a cancelled result
                        // instead of throwing. Cancellation inside the handler is not caught here.
                        await WaitForRetry(FiredAttempts, token);
                    }
                    catch (Exception ex)
                    {
                        Log.Info(ex, "Request cancelled when waiting for next attempt under retry policy control. Fired Attempts - [{FiredAttempts}]", FiredAttempts);
                        result = DownloaderResult.CreateCancelled();
                        break;
                    }
                }

                result = await requestHandler(FiredAttempts, token);
                if (!IsTransient(result))
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug("Request end with result that is not transient -> skipping retry attempts. Fired Attempts - [{FiredAttempts}]", FiredAttempts);
                    }

                    break;
                }

                Log.Info("Request end with result transient -> will retry after delay based on retry policy. Fired Attempts - [{FiredAttempts}]", FiredAttempts);
                FiredAttempts++;
            }

            if (IsTransient(result))
            {
                // This is only logged; the last transient result is still returned to the caller.
                Log.Info("Request failed after {FiredAttempts} attempts", FiredAttempts);
            }

            // Resetting the counter lets the same instance serve the next request.
            FiredAttempts = 0;
            return result ?? DownloaderResult.CreateCancelled();
        }

        private async Task WaitForRetry(int attempt, CancellationToken token)
        {
            var waitTime = DelayGenerator(attempt);
            // A zero delay skips Task.Delay, so that wait does no cancellation check.
            if (waitTime != TimeSpan.Zero)
            {
                await Task.Delay(waitTime, token);
            }
        }

        private static bool IsTransient(DownloaderResult result)
        {
            switch (result.Status)
            {
                // Matches an HttpError with no code, or with code 400, 408, 409, 410, 500, 502,
                // 503 or 504. For example, 404 or 401 is not retried.
                case DownloaderResultStatus.HttpError when !result.ErrorCode.HasValue ||
                                                           (new[] { 400, 408, 409, 410, 500, 502, 503, 504 }).Contains((int)result.ErrorCode.Value):
                case DownloaderResultStatus.NetworkIOError:
                    return true;
                default:
                    return false;
            }
        }
    }
}
