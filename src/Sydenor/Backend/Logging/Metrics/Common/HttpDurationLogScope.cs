/*
 * A duration scope that adds HTTP timings: the time from scope start until the request left its
 * queue, the time from then until the response arrived, and the queue name. WithResponse and
 * WithException attach the response or the exception and then dispose, which ends the scope;
 * OnFinish writes the three values as event properties.
 */
using System;
using System.Net.Http;
using NLog;

namespace Sydenor.Backend.Logging.Metrics.Common
{
    public class HttpDurationLogScope : DurationLogScope, IHttpDurationLogScope
    {
        private const string QueueDuration = "QueueDuration";
        private const string RequestDuration = "RequestDuration";
        private const string QueueId = "QueueId";

        private TimeSpan? atQueue;
        private string queue;
        private TimeSpan? responseTime;

        public HttpDurationLogScope(LogEventBuilder leb, string memberName = "") : base(leb, memberName)
        {
        }

        public void WithRequestQueueFinished(string queueName)
        {
            atQueue = FromStart();
            queue = queueName;
        }

        public void WithResponse(HttpResponseMessage responseMessage)
        {
            // Example: queue finished at 40 ms and response at 250 ms gives 210 ms. Without an
            // earlier WithRequestQueueFinished call, atQueue is null and so this result is null.
            responseTime = FromStart() - atQueue;
            LogEventBuilder.WithHttp(responseMessage);
            Dispose();
        }

        public void WithException(Exception ex)
        {
            LogEventBuilder.Exception(ex);
            Dispose();
        }

        protected override void OnFinish()
        {
            // Null values are passed through when a stage was never reached.
            LogEventBuilder
                .Property(QueueDuration, atQueue?.TotalNanoseconds())
                .Property(RequestDuration, responseTime?.TotalNanoseconds())
                .Property(QueueId, queue);
        }
    }
}
