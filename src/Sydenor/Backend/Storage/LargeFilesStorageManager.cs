/*
 * Storage manager that behaves like StorageManager but overrides InitDir to root its files in the
 * configured large-data directory.
 */
using JetBrains.Annotations;
using Sydenor.Backend.Logging.Metrics;
using Sydenor.Backend.Settings;

namespace Sydenor.Backend.Storage
{
    [UsedImplicitly]
    public class LargeFilesStorageManager : StorageManager
    {
        public LargeFilesStorageManager(IMetricManager metricManager) : base(metricManager)
        {
        }

        protected override void InitDir()
        {
            dir = AppConfig.LargeDataDir;
        }
    }
}
