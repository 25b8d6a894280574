using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SydenorLib.Analytics
{
    /// <summary>
    /// What collectors hand their data to when they are sent or registered.
    /// </summary>
    internal interface IAnalyticEventSink
    {
        Task SendEventAsync(BaseEventDataCollector eventData, string delayKey, TimeSpan delay);

        void RegisterContext(string contextName, IReadOnlyDictionary<string, object> data);
    }
}
