using System;
using System.Threading;
using NLog;
using SydenorLib.Logging;

namespace SydenorLib.Utils.Threading
{
    /// <summary>
    /// Wraps a timer callback so that an exception in it is logged instead of ending the process.
    /// </summary>
    public class TimerCallbackMonitor
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        private readonly TimerCallback callback;

        public TimerCallbackMonitor(TimerCallback callback)
        {
            this.callback = callback;
        }

        public static explicit operator TimerCallback(TimerCallbackMonitor monitor)
        {
            return monitor.Invoke;
        }

        private void Invoke(object state)
        {
            try
            {
                callback(state);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Timer callback failed");
            }
        }
    }
}
