/*
 * Implements IBffClientLogger by forwarding each level, with or without an exception, to one
 * shared NLog logger from SydenorLogger, passing the message template and arguments through
 * unchanged.
 */
using System;
using ArApp.Bff.Client;
using NLog;
using SydenorLib.Logging;

namespace Sydenor.Backend.Logging
{
    public class BffClientLogger : IBffClientLogger
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        public void LogDebug(string message, params object[] values)
        {
            // Only the debug path checks the level first, so debug calls skip NLog entirely when
            // debug output is off.
            if (Log.IsDebugEnabled)
            {
                Log.Debug(message, values);
            }
        }

        public void LogInformation(string message, params object[] values)
        {
            Log.Info(message, values);
        }

        public void LogWarning(string message, params object[] values)
        {
            Log.Warn(message, values);
        }

        public void LogWarning(Exception ex, string message, params object[] values)
        {
            Log.Warn(ex, message, values);
        }

        public void LogError(string message, params object[] values)
        {
            Log.Error(message, values);
        }

        public void LogError(Exception ex, string message, params object[] values)
        {
            Log.Error(ex, message, values);
        }
    }
}
