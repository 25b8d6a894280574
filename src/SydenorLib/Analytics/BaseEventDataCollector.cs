/*
 * Holds an event's name and parameter map. The manager attaches it to a sink at creation, and
 * SendAsync passes it, with its delay key and delay, to that sink, which then reads EventName and
 * Parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SydenorLib.Analytics
{
    /// <summary>
    /// One analytic event: a name and its parameters.
    /// </summary>
    public abstract class BaseEventDataCollector : IEventDataCollector
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        private IAnalyticEventSink sink;
        private string delayKey;
        private TimeSpan delay;

        protected BaseEventDataCollector(string eventName)
        {
            EventName = eventName;
        }

        public string EventName { get; private set; }

        /// <summary>
        /// Exposes the live map rather than a copy, so a delayed send reads the parameters as they
        /// stand when its delay ends.
        /// </summary>
        public IReadOnlyDictionary<string, object> Parameters => parameters;

        public IEventDataCollector WithParameterValue(string name, object value)
        {
            SetParameter(name, value);
            return this;
        }

        public Task SendAsync()
        {
            if (sink == null)
            {
                throw new InvalidOperationException($"Event {EventName} was not created by an analytic event manager");
            }

            return sink.SendEventAsync(this, delayKey, delay);
        }

        protected void SetParameter(string name, object value)
        {
            // Setting the same name again overwrites the earlier value.
            parameters[name] = value;
        }

        internal void Attach(IAnalyticEventSink eventSink, string eventName, string key, TimeSpan sendDelay)
        {
            sink = eventSink;
            // A null name keeps the constructor's, so typed subclasses keep theirs while
            // EventDataCollector takes the manager's.
            EventName = eventName ?? EventName;
            delayKey = key;
            delay = sendDelay;
        }
    }

    /// <summary>
    /// An event whose name is given at creation.
    /// </summary>
    public sealed class EventDataCollector : BaseEventDataCollector
    {
        public EventDataCollector() : base(null)
        {
        }
    }
}
