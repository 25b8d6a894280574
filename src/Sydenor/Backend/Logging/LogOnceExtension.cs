/*
 * Adds NLog extension methods that let a log call through only the first time a given combination
 * of objects is seen, either per current user or per app. The objects are hashed with
 * Util.CountHash and the shared LogOnceManager is asked whether the hash is new. OncePerUser and
 * OncePerApp return the logger for a first occurrence and null otherwise, so callers chain with ?.
 * before the log call. The ...OrDebug helpers write a warning or error on first occurrence and
 * fall back to a debug entry on repeats when debug is true. ClearUser and ClearApp reset the
 * recorded hashes.
 */
using System;
using Caliburn.Micro;
using NLog;
using SydenorLib.Logging;

namespace Sydenor.Backend.Logging
{
    public static class LogOnceExtension
    {
        /// <summary>
        /// Resolved from the Caliburn IoC container when the class is first initialized; the setter
        /// lets another manager be substituted.
        /// </summary>
        public static LogOnceManager Manager { get; set; } = IoC.Get<LogOnceManager>();

        private static ILogger OncePerUser(this ILogger logger, int hash)
        {
            return Manager.CheckAndAddLogPerUser(hash) ? logger : null;
        }

        public static ILogger OncePerUser(this ILogger logger, params object[] objects)
        {
            if (logger == null) return null;

            // When no hash can be computed, null is returned and the call is treated as
            // suppressed.
            var itemHash = Util.CountHash(objects);
            if (itemHash == null) return null;

            return logger.OncePerUser(itemHash.Value);
        }

        public static void WarnOncePerUserOrDebug(this ILogger log, Exception e, bool debug, Func<string> messageCreator, params object[] hashObjects)
        {
            // The hash is recorded by this call; with no user set the manager reports every hash
            // as seen, so per-user warnings fall back to debug. messageCreator is only invoked on
            // the warning path or when debug is true.
            var resultLogger = log.OncePerUser(hashObjects);
            if (resultLogger != null)
            {
                resultLogger.Warn(e, messageCreator());
                return;
            }

            if (debug)
            {
                log.Debug(e, messageCreator());
            }
        }

        public static void ClearUser()
        {
            Manager.ClearUserHashes();
        }


        private static ILogger OncePerApp(this ILogger logger, int hash)
        {
            return Manager.CheckAndAddLogPerApp(hash) ? logger : null;
        }

        public static ILogger OncePerApp(this ILogger logger, params object[] objects)
        {
            if (logger == null) return null;

            var itemHash = Util.CountHash(objects);
            if (itemHash == null) return null;

            return logger.OncePerApp(itemHash.Value);
        }

        public static void WarnOncePerAppOrDebug(this ILogger log, Exception e, bool debug, Func<string> messageCreator, params object[] hashObjects)
        {
            // Same flow as the per-user variant, but against the app-wide set, which is loaded in
            // the manager's constructor and so is always active.
            var resultLogger = log.OncePerApp(hashObjects);
            if (resultLogger != null)
            {
                resultLogger.Warn(e, messageCreator());
                return;
            }

            if (debug)
            {
                log.Debug(e, messageCreator());
            }
        }

        public static void ErrorOncePerAppOrDebug(this ILogger log, Exception e, bool debug, Func<string> messageCreator, params object[] hashObjects)
        {
            var resultLogger = log.OncePerApp(hashObjects);
            if (resultLogger != null)
            {
                resultLogger.Error(e, messageCreator());
                return;
            }

            if (debug)
            {
                log.Debug(e, messageCreator());
            }
        }

        public static void ClearApp()
        {
            Manager.ClearAppHashes();
        }
    }
}
