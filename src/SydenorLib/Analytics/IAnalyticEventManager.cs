using System;

namespace SydenorLib.Analytics
{
    /// <summary>
    /// Creates analytic events and contexts; the events go to the analytics collector with the registered contexts.
    /// </summary>
    public interface IAnalyticEventManager
    {
        /// <summary>A context collector; its <c>Register()</c> attaches the context to every later event.</summary>
        T CreateContextDataCollector<T>() where T : BaseContextDataCollector, new();

        /// <summary>A plain event with the given name; parameters are added with <c>WithParameterValue</c>.</summary>
        IEventDataCollector CreateEventDataCollector(string eventName);

        T CreateEventDataCollector<T>() where T : BaseEventDataCollector, new();

        /// <summary>
        /// An event sent only after <paramref name="delay"/>, and only if no later event with the same
        /// <paramref name="key"/> was sent meanwhile (for repeated interactions like zooming).
        /// </summary>
        T CreateDelayedEventDataCollector<T>(string key, TimeSpan delay) where T : BaseEventDataCollector, new();

        /// <summary>Attaches the failure reason to the next event named <paramref name="eventName"/>.</summary>
        void RegisterEventFailedContext(string eventName, string reason);
    }
}
