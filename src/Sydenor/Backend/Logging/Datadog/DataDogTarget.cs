/*
 * An NLog asynchronous target that sends each batch of log events to Datadog, either as log
 * entries or as metric series. InitializeTarget builds the HTTP client from Host and ApiKey, so
 * writes need initialization first. WriteAsyncTask splits a batch by the "sydenor_metric" event
 * property. Events without it are rendered through Layout and posted as logs, and events with it
 * are cast to metric series and posted to the series endpoint, with both requests running at the
 * same time. CreateDefaultLayout supplies a JSON layout for the log entries.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Layouts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Sydenor.Backend.Logging.Datadog.V2;
using Sydenor.Backend.Logging.Datadog.V2.Model;
using UnityEngine;

namespace Sydenor.Backend.Logging.Datadog
{
    [Target("datadog")]
    public class DataDogTarget: AsyncTaskTarget
    {
        /// <summary>
        /// A string.Format template; the doubled braces come out as single ones, so formatting with
        /// "${level}" gives "${when:when=(...):inner=${level} }". The inner value renders only when
        /// the level is Error or higher or the event has an exception.
        /// </summary>
        private const string ErrorCondition = "${{when:when=(level>=LogLevel.Error or length('${{exception:format=tostring}}')>0):inner={0} }}";
        
        /// <summary>
        /// A value containing "://" is used by HttpDataDogClient as a full base URL instead of a
        /// Datadog site name.
        /// </summary>
        [RequiredParameter]
        public string Host { get; set; } = "datadoghq.eu";
        
        [RequiredParameter]
        public string ApiKey { get; set; }

        /// <summary>
        /// Stays null until InitializeTarget runs.
        /// </summary>
        private IDataDogClient client;

        public DataDogTarget()
        {
            Name = "datadog";
        }

        protected override void InitializeTarget()
        {
            base.InitializeTarget();
            // HttpDataDogClient throws ArgumentNullException for a blank key or host, so a missing
            // ApiKey fails here, during target initialization.
            client = new HttpDataDogClient(ApiKey, Host);
        }

        protected override Task WriteAsyncTask(LogEventInfo logEvent, CancellationToken cancellationToken)
        {
            // Wraps the single event in a one-item list so that both overloads share the batch
            // path.
            return WriteAsyncTask(new List<LogEventInfo> { logEvent }, cancellationToken);
        }

        protected async override Task WriteAsyncTask(IList<LogEventInfo> logEvents, CancellationToken cancellationToken)
        {
            // An empty batch sends no request at all.
            if (!logEvents.Any())
            {
                return;
            }
            // Only events without the metric property are rendered; a null render is dropped, so
            // the array can be shorter than the batch.
            var eventMessages= logEvents
                .Where(e => !e.HasProperties || !e.Properties.ContainsKey("sydenor_metric"))
                .Select(e => RenderLogEvent(Layout, e))
                .Where(m => m != null)
                .ToArray();
            // The log post starts before the metrics are collected, so both requests are in flight
            // together.
            var sendEventsTask = client.WriteLogAsync(eventMessages);
            // The property value must be a MetricsSeriesData for this cast to succeed.
            var metrics = logEvents.Where(e => e.HasProperties && e.Properties.ContainsKey("sydenor_metric"))
                .Select(e => (MetricsSeriesData)e.Properties["sydenor_metric"])
                .ToArray();
            // With no metrics, only the log request is awaited.
            if (metrics.Length == 0)
            {
                await sendEventsTask.ConfigureAwait(false);
                return;
            }
            var sendMetricTask = client.SendMetricsAsync(metrics);
            // If either request fails (the client throws on a non-200/202 status), the combined
            // task faults after both have finished.
            await Task.WhenAll(sendEventsTask, sendMetricTask).ConfigureAwait(false);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The null check covers disposal before InitializeTarget has created the client.
            client?.Dispose();
        }

        protected override void CloseTarget()
        {
            base.CloseTarget();
            // Closing disposes the target too; HttpDataDogClient ignores a second Dispose, so the
            // later call from Dispose(bool) does nothing.
            Dispose();
        }
        public static Layout CreateDefaultLayout()
        {
            // A third argument of false on a JsonAttribute turns off encoding, so "user",
            // "duration", "http", "logger", "error" and "payload" are written as raw JSON. The
            // hostname is read once from SystemInfo.deviceName when the layout is built. The
            // payload collects all event properties except the excluded names, which have their
            // own attributes or are the metric object.
            return new JsonLayout
            {
                Attributes =
                {
                    new JsonAttribute("date", "${date:universalTime=true:format=o}"),
                    new JsonAttribute("status", "${level}"),
                    new JsonAttribute("message", "${message}"),
                    new JsonAttribute("service", "sydenor-ugc"),
                    new JsonAttribute("ddsource", "csharp"),
                    new JsonAttribute("ddtags", "${gdc:item=sydenor_tags}"),
                    new JsonAttribute("user", "${gdc:item=sydenor_user}", false),
                    new JsonAttribute("hostname", SystemInfo.deviceName?.Trim() ?? string.Empty),
                    new JsonAttribute("logger", new JsonLayout()
                    {
                        Attributes =
                        {
                            new JsonAttribute("version", "5.1.4"),
                            new JsonAttribute("name", "${logger}"),
                            new JsonAttribute("thread_name", "${event-properties:item=ThreadId}"),
                            new JsonAttribute("finished_thread_name", "${event-properties:item=finished_thread_id}"),
                            new JsonAttribute("method_name", "${callsite:className=false:fileName=false:includeSourcePath=false:methodName=true}"),
                        }
                    }, false),
                    new JsonAttribute("duration", "${event-properties:item=sydenor_duration}", false),
                    new JsonAttribute("http", "${event-properties:item=sydenor_http}", false),
                    new JsonAttribute("error", new JsonLayout
                    {
                        RenderEmptyObject = false,
                        Attributes =
                        {
                            new JsonAttribute("kind", string.Format(ErrorCondition, "${level}"))
                            {
                                // Empty values are dropped, and with RenderEmptyObject false the
                                // whole "error" object is left out for events below Error that
                                // have no exception.
                                IncludeEmptyValue = false
                            },
                            new JsonAttribute("message", string.Format(ErrorCondition, "${exception:format=message}"))
                            {
                                IncludeEmptyValue = false
                            },
                            new JsonAttribute("stack", string.Format(ErrorCondition, "${exception:format=StackTrace}"))
                            {
                                IncludeEmptyValue = false
                            },
                        }
                    }, false),
                    new JsonAttribute("payload", new JsonLayout
                    {
                        IncludeEventProperties = true,
                        RenderEmptyObject = false,
                        MaxRecursionLimit = 3,
                        ExcludeProperties = new HashSet<string>
                        {
                            "sydenor_metric",
                            "sydenor_duration",
                            "sydenor_http",
                            "sydenor_user",
                            "sydenor_tags",
                            "ThreadId",
                            "finished_thread_id"
                        }
                    }, false),
                }
            };
        }
    }
}
