/*
 * Creates metric collectors by MetricType and three kinds of duration scopes, each built on an
 * NLog LogEventBuilder. The caller's member name is filled in automatically through
 * CallerMemberName unless it is passed explicitly.
 */
using System.Runtime.CompilerServices;
using NLog;

namespace Sydenor.Backend.Logging.Metrics
{
    /// <summary>
    /// Module providing scoped metrics
    /// </summary>
    public interface IMetricManager
    {
        IMetricDataCollector Create(MetricType type);

        IDurationLogScope CreateDurationMetricScope(
            LogEventBuilder leb, [CallerMemberName] string memberName = ""
        );

        IHttpDurationLogScope CreateHttpDurationMetricScope(
            LogEventBuilder leb, [CallerMemberName] string memberName = ""
        );

        IIntervalDurationLogScope CreateIntervalDurationScope(
            LogEventBuilder leb, [CallerMemberName] string memberName = ""
        );
    }
}
