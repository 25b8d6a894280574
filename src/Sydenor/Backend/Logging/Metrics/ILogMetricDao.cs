/*
 * Loads and saves the DiagnosticInternalData record used by the metrics code.
 */
using Sydenor.Backend.Logging.Metrics.Common;
using Sydenor.Backend.Storage;

namespace Sydenor.Backend.Logging.Metrics
{
    public interface ILogMetricDao
    {
        DiagnosticInternalData Load();

        void Save(DiagnosticInternalData data);
    }
}
