/*
 * Disposable logging scope that collects named, typed payload values.
 */
using System;
using NLog;

namespace Sydenor.Backend.Logging.Metrics
{
    public interface IDurationLogScope : IDisposable
    {
        void AddPayloadParam<T>(string name, T value);
    }
}
