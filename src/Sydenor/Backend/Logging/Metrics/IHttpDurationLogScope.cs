/*
 * Extends the duration scope for HTTP calls with the request queue name, the response message or
 * an exception.
 */
using System;
using System.Net.Http;

namespace Sydenor.Backend.Logging.Metrics
{
    public interface IHttpDurationLogScope : IDurationLogScope
    {
        void WithRequestQueueFinished(string queueName);

        void WithResponse(HttpResponseMessage responseMessage);

        void WithException(Exception ex);
    }
}
