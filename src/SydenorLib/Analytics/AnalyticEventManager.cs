/*
 * Builds and posts tracker payloads for analytic events. The manager creates event and context
 * collectors and attaches itself to each as its sink. Contexts registered through that sink are
 * kept by name. Each send may first wait out a debounce delay, then wraps the event, every stored
 * context and any pending failure reason into one JSON body. One lock guards the shared
 * dictionaries, while the delay and the HTTP post run outside it. Send failures are only logged,
 * and with no endpoint configured the event is dropped with a debug log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using JetBrains.Annotations;
using NLog;
using Sydenor.Backend.Settings;
using SydenorLib.Logging;

namespace SydenorLib.Analytics
{
    /// <summary>
    /// Sends analytic events to the Snowplow collector at <see cref="AppConfig.SnowplowEndpoint"/>
    /// (<c>POST {endpoint}/com.snowplowanalytics.snowplow/tp2</c>, one self-describing event per request,
    /// with the registered contexts).
    /// </summary>
    [UsedImplicitly]
    public class AnalyticEventManager : IAnalyticEventManager, IAnalyticEventSink
    {
        public const string CollectorPath = "com.snowplowanalytics.snowplow/tp2";
        private const string AppId = "sydenor-ugc";
        private const string SchemaVendor = "iglu:com.sydenor.ugc/";
        private const string SchemaVersion = "/jsonschema/1-0-0";

        private static readonly ILogger Log = SydenorLogger.GetLogger();
        /// <summary>
        /// One client serves all sends; a request that runs past the 10 second timeout throws and
        /// lands in the catch below.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Guards contexts, failedReasons and delayedGenerations, which sends also touch after
        /// awaiting, possibly on other threads.
        /// </summary>
        private readonly object sync = new object();
        private readonly Dictionary<string, IReadOnlyDictionary<string, object>> contexts =
            new Dictionary<string, IReadOnlyDictionary<string, object>>();
        /// <summary>
        /// One pending reason per event name; a second registration before that event is sent
        /// overwrites the first.
        /// </summary>
        private readonly Dictionary<string, string> failedReasons = new Dictionary<string, string>();
        /// <summary>
        /// Counts, per delay key, how many delayed sends were started; entries are never removed.
        /// </summary>
        private readonly Dictionary<string, long> delayedGenerations = new Dictionary<string, long>();

        public T CreateContextDataCollector<T>() where T : BaseContextDataCollector, new()
        {
            // Attach binds the collector to this manager; a collector built with new elsewhere
            // throws on Register.
            var collector = new T();
            collector.Attach(this);
            return collector;
        }

        public IEventDataCollector CreateEventDataCollector(string eventName)
        {
            var collector = new EventDataCollector();
            // A null key means no delay, and the given name replaces the null one from
            // EventDataCollector's constructor.
            collector.Attach(this, eventName, null, TimeSpan.Zero);
            return collector;
        }

        public T CreateEventDataCollector<T>() where T : BaseEventDataCollector, new()
        {
            var collector = new T();
            collector.Attach(this, null, null, TimeSpan.Zero);
            return collector;
        }

        public T CreateDelayedEventDataCollector<T>(string key, TimeSpan delay) where T : BaseEventDataCollector, new()
        {
            var collector = new T();
            collector.Attach(this, null, key, delay);
            return collector;
        }

        public void RegisterEventFailedContext(string eventName, string reason)
        {
            lock (sync)
            {
                failedReasons[eventName] = reason;
            }
        }

        void IAnalyticEventSink.RegisterContext(string contextName, IReadOnlyDictionary<string, object> data)
        {
            lock (sync)
            {
                contexts[contextName] = data;
            }
        }

        async Task IAnalyticEventSink.SendEventAsync(BaseEventDataCollector eventData, string delayKey, TimeSpan delay)
        {
            // Debounce example: key "zoom" with a 2 s delay. Sends at 0 s and 1 s take generations
            // 1 and 2. At 2 s the first finds 2 stored and returns; at 3 s the second matches and
            // is posted. Only the last send of a burst goes out.
            if (delayKey != null)
            {
                long generation;
                lock (sync)
                {
                    delayedGenerations.TryGetValue(delayKey, out generation);
                    delayedGenerations[delayKey] = ++generation;
                }

                // Waiting outside the lock lets newer sends raise the counter in the meantime.
                await Task.Delay(delay).ConfigureAwait(false);

                lock (sync)
                {
                    if (delayedGenerations[delayKey] != generation)
                    {
                        return; // a newer event with the same key replaces this one
                    }
                }
            }

            // The payload is built before the endpoint check, so a pending failure reason is used
            // up even when the event is then dropped.
            var body = CreatePayload(eventData);
            var url = GetCollectorUrl();
            if (url == null)
            {
                Log.Debug("Analytics: no collector configured, event {Event} dropped", eventData.EventName);
                return;
            }

            // Neither HTTP errors nor exceptions propagate, so the returned task still completes
            // normally.
            try
            {
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var response = await HttpClient.PostAsync(url, content).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        Log.Warn("Analytics: event {Event} rejected [{StatusCode}]", eventData.EventName, (int)response.StatusCode);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("Analytics: event {Event} not sent: {Message}", eventData.EventName, e.Message);
            }
        }

        private string CreatePayload(BaseEventDataCollector eventData)
        {
            var contextEntries = new List<object>();
            lock (sync)
            {
                // Every registered context goes with every event; it is read under the lock so a
                // concurrent registration can't change the dictionary mid-enumeration.
                contextEntries.AddRange(contexts.Select(c => SelfDescribing(c.Key, c.Value)));
                if (failedReasons.TryGetValue(eventData.EventName, out var reason))
                {
                    failedReasons.Remove(eventData.EventName);
                    contextEntries.Add(SelfDescribing("failure", new Dictionary<string, object> { { "reason", reason } }));
                }
            }

            var unstructEvent = new Dictionary<string, object>
            {
                { "schema", "iglu:com.snowplowanalytics.snowplow/unstruct_event/jsonschema/1-0-0" },
                { "data", SelfDescribing(eventData.EventName, eventData.Parameters) }
            };
            var contextsData = new Dictionary<string, object>
            {
                { "schema", "iglu:com.snowplowanalytics.snowplow/contexts/jsonschema/1-0-1" },
                { "data", contextEntries }
            };
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            // ue_pr and co hold the inner objects already serialized, so they end up as JSON
            // strings inside this JSON body; dtm and stm share one millisecond timestamp.
            var payload = new Dictionary<string, object>
            {
                { "schema", "iglu:com.snowplowanalytics.snowplow/payload_data/jsonschema/1-0-4" },
                {
                    "data", new[]
                    {
                        new Dictionary<string, string>
                        {
                            { "e", "ue" },
                            { "eid", Guid.NewGuid().ToString() },
                            { "dtm", now },
                            { "stm", now },
                            { "p", "pc" },
                            { "aid", AppId },
                            { "ue_pr", JsonSerializer.Serialize(unstructEvent) },
                            { "co", JsonSerializer.Serialize(contextsData) }
                        }
                    }
                }
            };
            return JsonSerializer.Serialize(payload);
        }

        private static Dictionary<string, object> SelfDescribing(string name, IReadOnlyDictionary<string, object> data)
        {
            // Example: name "screen_view" gives schema
            // "iglu:com.sydenor.ugc/screen_view/jsonschema/1-0-0".
            return new Dictionary<string, object>
            {
                { "schema", SchemaVendor + name + SchemaVersion },
                { "data", data }
            };
        }

        private static string GetCollectorUrl()
        {
            // A blank endpoint returns null and events are dropped. Otherwise an endpoint without
            // a scheme gets https, trailing slashes are trimmed, and the collector path follows a
            // single slash.
            var endpoint = AppConfig.SnowplowEndpoint;
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return null;
            }

            if (!endpoint.Contains("://"))
            {
                endpoint = "https://" + endpoint;
            }

            return endpoint.TrimEnd('/') + "/" + CollectorPath;
        }
    }
}
