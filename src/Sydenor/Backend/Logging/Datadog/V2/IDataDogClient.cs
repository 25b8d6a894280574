/*
 * Disposable Datadog client that sends batches of preformatted log event strings and arrays of
 * metric series asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sydenor.Backend.Logging.Datadog.V2.Model;

namespace Sydenor.Backend.Logging.Datadog.V2
{
    public interface IDataDogClient : IDisposable
    {
        Task WriteLogAsync(IReadOnlyCollection<string> events);

        Task SendMetricsAsync(MetricsSeriesData[] data);
    }
}
