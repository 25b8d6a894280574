/*
 * Datadog v2 series types; the values match the API's numeric type codes.
 */
namespace Sydenor.Backend.Logging.Datadog.V2.Model
{
    public enum MetricSeriesType
    {
        Unspecified = 0,
        Count = 1,
        Rate = 2,
        Gauge = 3
    }
}
