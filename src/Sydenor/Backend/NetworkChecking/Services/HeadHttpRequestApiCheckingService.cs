/*
 * Checks whether a service answers by sending an HTTP HEAD request through the shared
 * HttpRequestManager on the network-checking queue and timing it with a stopwatch. A response
 * below status 500 counts as success, a TimeoutException as a timeout, and any other exception as
 * a failure. Every outcome carries the elapsed milliseconds, so CheckAsync returns a result
 * instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using JetBrains.Annotations;
using Sydenor.Backend.Http;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.NetworkChecking.Model;

namespace Sydenor.Backend.NetworkChecking.Services
{
    [UsedImplicitly]
    public class HeadHttpRequestApiCheckingService : IApiCheckingService
    {
        private readonly HttpRequestManager httpRequestManager;

        public HeadHttpRequestApiCheckingService()
        {
            httpRequestManager = IoC.Get<HttpRequestManager>();
        }

        public async Task<CheckAttemptResult> CheckAsync(Uri serviceUri, TimeSpan timeout, CancellationToken token = default)
        {
            var sw = new Stopwatch();
            // Timing starts before the operation is handed to AddOperation, so RoundtripTime
            // includes any time spent there before the response arrives.
            sw.Start();

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, serviceUri);
                request.SetTimeout(timeout);

                // ResponseHeadersRead completes as soon as headers arrive, which is all a HEAD
                // response carries.
                var operation = new HttpRequestOperation(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    token);
                using var response = await httpRequestManager.AddOperation(operation, QueueId.NetworkChecking);

                sw.Stop();

                return new CheckAttemptResult
                {
                    Status = ConvertStatus(response.StatusCode),
                    RoundtripTime = sw.ElapsedMilliseconds,
                };
            }
            catch (TimeoutException)
            {
                // The timeout outcome still reports the elapsed time, which is close to the
                // configured timeout.
                sw.Stop();
                return new CheckAttemptResult
                {
                    Status = CheckAttemptResultType.Timeout,
                    RoundtripTime = sw.ElapsedMilliseconds,
                };
            }
            catch (Exception)
            {
                // Any other exception, including one raised for cancellation through token, is
                // reported as Fail.
                sw.Stop();
                return new CheckAttemptResult
                {
                    Status = CheckAttemptResultType.Fail,
                    RoundtripTime = sw.ElapsedMilliseconds,
                };
            }
        }

        private static CheckAttemptResultType ConvertStatus(System.Net.HttpStatusCode responseStatusCode)
        {
            // 4xx codes such as 404 still count as success because the server answered; 500 and
            // above count as failure.
            return (int)responseStatusCode < 500 ? CheckAttemptResultType.Success : CheckAttemptResultType.Fail;
        }
    }
}
