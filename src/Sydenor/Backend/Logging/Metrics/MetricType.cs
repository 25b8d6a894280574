/*
 * Kinds of metric collector a metric manager can create; FPS is the only kind.
 */
namespace Sydenor.Backend.Logging.Metrics
{
    public enum MetricType
    {
        FPS
    }
}
