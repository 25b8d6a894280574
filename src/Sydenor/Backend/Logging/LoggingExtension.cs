/*
 * Provides fluent helpers for NLog's LogEventBuilder that attach named event properties: duration
 * in nanoseconds, starting and finishing thread ids, a metric series, and a JSON summary of an
 * HTTP response. It also converts a TimeSpan to nanoseconds and a DiagnosticsLevelType to an NLog
 * LogLevel. Each With... method adds its property to the same builder and returns it, so calls
 * chain.
 */
using System;
using Sydenor.Backend.Logging.Datadog.V2.Model;
using Sydenor.Backend.Logging.Metrics.Common;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using NLog;

namespace Sydenor.Backend.Logging
{
    public static class LoggingExtension
    {
        public static LogEventBuilder WithDuration(this LogEventBuilder builder, TimeSpan duration)
        {
            // LoggingManager's repeat filter layout reads sydenor_duration, so renaming this
            // property changes how duration events are filtered.
            builder.Property("sydenor_duration", duration.TotalNanoseconds());
            return builder;
        }

        public static LogEventBuilder WithThreadId(this LogEventBuilder builder, int threadId)
        {
            builder.Property("ThreadId", threadId);
            return builder;
        }

        public static LogEventBuilder WithFinishedThreadId(this LogEventBuilder builder, int threadId)
        {
            builder.Property("finished_thread_id", threadId);
            return builder;
        }

        public static LogEventBuilder WithMetric(this LogEventBuilder builder, MetricsSeriesData metric)
        {
            builder.Property("sydenor_metric", metric);
            return builder;
        }

        public static long? TotalNanoseconds(this TimeSpan value)
        {
            // Computed through milliseconds as a double: 1.5 ms gives 1,500,000; the cast
            // truncates any fraction, and the result always has a value despite the nullable type.
            return (long)(value.TotalMilliseconds * 1_000_000.0);
        }
        
        public static LogEventBuilder WithHttp(this LogEventBuilder builder, System.Net.Http.HttpResponseMessage response, bool unknownStatusCode = false)
        {
            // Any failure while reading the response, such as a null RequestMessage or RequestUri,
            // is swallowed and the builder comes back without the HTTP property.
            try
            {
                // With unknownStatusCode true the status is stored as -1 in place of the
                // response's code.
                builder.Property("sydenor_http", new HttpData
                {
                    Method = response.RequestMessage.Method.Method,
                    Url = response.RequestMessage.RequestUri.AbsoluteUri,
                    StatusCode = unknownStatusCode ? -1 : (int)response.StatusCode,
                    Version = response.Version.ToString(),
                    Detail = response.RequestMessage.RequestUri.ToDetailedData()
                }.ToJSON());
            }
            catch (Exception)
            {
                // ignored
            }

            return builder;
        }

        public static LogLevel ToLogLevel(this DiagnosticsLevelType level)
        {
            // Metrics maps to Info, and None or any unlisted value maps to Off.
            return level switch
            {
                DiagnosticsLevelType.None => LogLevel.Off,
                DiagnosticsLevelType.Warn => LogLevel.Warn,
                DiagnosticsLevelType.Info => LogLevel.Info,
                DiagnosticsLevelType.Metrics => LogLevel.Info,
                DiagnosticsLevelType.Debug => LogLevel.Debug,
                _ => LogLevel.Off,
            };
        }
        
        private static HttpDetailData ToDetailedData(this Uri uri)
        {
            // Query is copied as Uri returns it, including its leading '?', and Port is the
            // scheme's default when the URI gives none.
            if (uri == null) return null;
            return new HttpDetailData
            {
                Host = uri.Host,
                Path = uri.AbsolutePath,
                Port = uri.Port,
                Schema = uri.Scheme,
                QueryString = uri.Query
            };
        }
    }
}
