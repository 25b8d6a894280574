/*
 * Logs the exit code through a logger named after this class, found from the call stack, then asks
 * Unity to quit with that code.
 */
using NLog;
using SydenorLib.Logging;

namespace SydenorLib.Utils
{
    public static class ApplicationUtils
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        /// <summary>Quits the application with the given exit code.</summary>
        public static void Quit(int exitCode)
        {
            Log.Info("Quitting the application, exit code {ExitCode}", exitCode);
            UnityEngine.Application.Quit(exitCode);
        }
    }
}
