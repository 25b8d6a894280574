/*
 * No-op versions of the three scope interfaces, returned by MetricManager when metrics are off.
 * Callers can use scopes without checking whether metrics are on; every member does nothing, so
 * disposing records no timing.
 */
using System;

namespace Sydenor.Backend.Logging.Metrics.Common
{
    public class OffDurationLogScope : IDurationLogScope
    {
        public void Dispose()
        {
        }

        public void AddPayloadParam<T>(string name, T value)
        {
        }
    }

    /// <summary>
    /// Used in place of HttpDurationLogScope; the response and the exception passed in are ignored.
    /// </summary>
    public class OffHttpDurationLogScope : IHttpDurationLogScope
    {
        public void Dispose()
        {
        }

        public void AddPayloadParam<T>(string name, T value)
        {
        }

        public void WithRequestQueueFinished(string queueName)
        {
        }

        public void WithResponse(System.Net.Http.HttpResponseMessage responseMessage)
        {
        }

        public void WithException(Exception ex)
        {
        }
    }

    /// <summary>
    /// Used in place of IntervalDurationLogScope; no interval names are kept.
    /// </summary>
    public class OffIntervalDurationLogScope : IIntervalDurationLogScope
    {
        public void Dispose()
        {
        }

        public void AddPayloadParam<T>(string name, T value)
        {
        }

        public void AddInterval(string name)
        {
        }
    }
}
