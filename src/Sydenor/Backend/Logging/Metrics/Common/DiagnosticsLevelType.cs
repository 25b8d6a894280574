/*
 * Diagnostics levels numbered in rising order, from 0 (None) to 4 (Debug).
 */
namespace Sydenor.Backend.Logging.Metrics.Common
{
    public enum DiagnosticsLevelType
    {
        None = 0,

        Warn = 1,

        Info = 2,

        Metrics = 3,

        Debug = 4,
    }
}
