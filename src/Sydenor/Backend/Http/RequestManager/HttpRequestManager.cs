/*
 * There are two AddOperation levels. The API-operation overload attaches the dispose token and,
 * for auth operations, the user's token, and wraps the sending in the retry policy when one is
 * needed. Each attempt then creates a fresh request operation and passes it to the request
 * overload. That overload waits for a slot in the queue's semaphore, sends on the shared client,
 * releases the slot, and records logs and metrics. Dispose cancels the token shared by all
 * operations and queue waits, then disposes the client.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using NLog;
using Sydenor.Backend.Auth.OAuth2;
using Sydenor.Backend.Logging.Metrics;
using Sydenor.Backend.Logging.UrlFormatter;
using Sydenor.Backend.Settings;
using SydenorLib.Logging;

namespace Sydenor.Backend.Http.RequestManager
{
    /// <summary>
    /// Sends every HTTP request of the program through one client, in queues that each run a limited number of
    /// requests at a time. API operations get the user's token (auth operations) and their retry policy; every
    /// request is measured by the metric manager.
    /// </summary>
    [UsedImplicitly]
    public class HttpRequestManager : IDisposable
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        /// <summary>
        /// The number of requests each queue runs at a time. A QueueId missing here has no
        /// semaphore, so queues[queueId] throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<QueueId, int> QueueSizes = new Dictionary<QueueId, int>
        {
            { QueueId.Main, 4 },
            { QueueId.ServiceRequests, 4 },
            { QueueId.Models, 2 },
            { QueueId.Videos, 2 },
            { QueueId.NetworkChecking, 1 },
        };

        private readonly Dictionary<QueueId, SemaphoreSlim> queues = new Dictionary<QueueId, SemaphoreSlim>();
        private readonly CancellationTokenSource disposeSource = new CancellationTokenSource();
        private readonly HttpClient client;
        private readonly IMetricManager metricManager;
        private readonly IOAuthTokenProvider tokenProvider;

        private static bool Debug => Log.IsDebugEnabled && AppConfig.DebugWebRequestManagerOperations;

        public HttpRequestManager(IHttpClientFactory clientFactory, IMetricManager metricManager, IOAuthTokenProvider tokenProvider)
        {
            client = clientFactory.Create();
            this.metricManager = metricManager;
            this.tokenProvider = tokenProvider;
            foreach (var queue in QueueSizes)
            {
                queues[queue.Key] = new SemaphoreSlim(queue.Value, queue.Value);
            }
        }

        public Task<HttpResponseMessage> AddOperation(IHttpApiOperation operation, QueueId queueId)
        {
            // Operations get the manager's dispose token, so Dispose can stop them.
            operation.SetCancellationToken(disposeSource.Token);
            if (operation is IAuthApiGatewayOperation authOperation && tokenProvider != null)
            {
                authOperation.SetAuthToken(tokenProvider.GetTokenContainer(disposeSource.Token));
            }

            if (operation.RetryPolicy != null && operation.RetryPolicy.IsNeed)
            {
                // CreateOperation runs on every attempt, because a request message can be sent
                // only once.
                return operation.RetryPolicy.SendRequest(_ => AddOperation(operation.CreateOperation(), queueId), disposeSource.Token);
            }

            return AddOperation(operation.CreateOperation(), queueId);
        }

        public async Task<HttpResponseMessage> AddOperation(IHttpRequestOperation operation, QueueId queueId)
        {
            HttpRequestMessage request = operation.Request;
            string url = UrlLogFormatter.Format(request.RequestUri);
            // The metric scope is created before the wait for a slot; WithRequestQueueFinished
            // marks the moment a slot is taken.
            IHttpDurationLogScope scope = metricManager.CreateHttpDurationMetricScope(
                Log.ForInfoEvent().Message("HTTP {Method} {Url}", request.Method, url), nameof(AddOperation));
            // An unknown QueueId throws here, before the try, so the scope then records no
            // exception.
            SemaphoreSlim queue = queues[queueId];
            try
            {
                // The linked source covers only the wait: either the operation's token or Dispose
                // ends it, and it is disposed before sending.
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(operation.CancellationToken, disposeSource.Token))
                {
                    // A wait cancelled here throws before a slot is taken, so the outer catch runs
                    // and Release is correctly skipped.
                    await queue.WaitAsync(linked.Token).ConfigureAwait(false);
                }

                HttpResponseMessage response;
                try
                {
                    scope.WithRequestQueueFinished(queueId.ToString());
                    if (Debug)
                    {
                        Log.Debug("Queue {Queue}: sending {Method} {Url}", queueId, request.Method, url);
                    }

                    response = await operation.SendAsync(client).ConfigureAwait(false);
                }
                finally
                {
                    // The slot is released only after it was taken, even when SendAsync throws, so
                    // a failed request cannot keep a queue blocked.
                    queue.Release();
                }

                if (AppConfig.LogHttpRequests)
                {
                    Log.Info("HTTP {Method} {Url} -> {StatusCode}", request.Method, url, (int)response.StatusCode);
                }

                scope.WithResponse(response);
                return response;
            }
            catch (Exception e)
            {
                if (Debug)
                {
                    Log.Debug(e, "Queue {Queue}: {Method} {Url} failed: {Message}", queueId, request.Method, url, e.Message);
                }

                scope.WithException(e);
                // The exception is rethrown with its original stack after being recorded in the
                // metric scope.
                throw;
            }
        }

        public void Dispose()
        {
            // Cancelling first stops queue waits and running operations before the shared client
            // is disposed.
            disposeSource.Cancel();
            client.Dispose();
        }
    }
}
