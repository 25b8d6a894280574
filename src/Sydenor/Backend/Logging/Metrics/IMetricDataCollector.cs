/*
 * Disposable collector that takes numeric samples, updates its state and sends its results.
 */
using System;

namespace Sydenor.Backend.Logging.Metrics
{
    public interface IMetricDataCollector : IDisposable
    {
        void Append(double value);

        void Update();

        void Send();
    }
}
