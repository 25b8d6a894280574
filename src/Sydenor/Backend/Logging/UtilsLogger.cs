/*
 * Implements IUtilsLogger by forwarding each level, with or without an exception, to one NLog
 * logger named "Utils" from SydenorLogger. Message templates and arguments are passed through
 * unchanged.
 */
using JetBrains.Annotations;
using NLog;
using SydenorLib.Logging;
using SydenorLib.Utils;

namespace Sydenor.Backend.Logging
{
    [UsedImplicitly]
    public class UtilsLogger : IUtilsLogger
    {
        /// <summary>
        /// Static, so every instance shares one logger and logs under the same "Utils" name.
        /// </summary>
        private static readonly ILogger Log = SydenorLogger.GetLogger("Utils");

        /// <summary>
        /// Lets callers skip building costly arguments when debug output is off; Debug itself
        /// forwards without checking the level.
        /// </summary>
        public bool IsDebugEnabled => Log.IsDebugEnabled;

        public void Debug(string messageTemplate, params object[] args)
        {
            Log.Debug(messageTemplate, args);
        }

        public void Debug(System.Exception exception, string messageTemplate, params object[] args)
        {
            Log.Debug(exception, messageTemplate, args);
        }

        public void Info(string messageTemplate, params object[] args)
        {
            Log.Info(messageTemplate, args);
        }

        public void Info(System.Exception exception, string messageTemplate, params object[] args)
        {
            Log.Info(exception, messageTemplate, args);
        }

        public void Warn(string messageTemplate, params object[] args)
        {
            Log.Warn(messageTemplate, args);
        }

        public void Warn(System.Exception exception, string messageTemplate, params object[] args)
        {
            Log.Warn(exception, messageTemplate, args);
        }

        public void Error(string messageTemplate, params object[] args)
        {
            Log.Error(messageTemplate, args);
        }

        public void Error(System.Exception exception, string messageTemplate, params object[] args)
        {
            Log.Error(exception, messageTemplate, args);
        }
    }
}
