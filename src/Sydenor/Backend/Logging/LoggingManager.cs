/*
 * Sets up app-wide logging once per instance. It gets a logger, routes unobserved task exceptions
 * and Unity exception messages into NLog as errors, and warns on Unity low-memory notices.
 * EnableMonitoring adds a Datadog target, plus a rule with a repeat filter, to the live NLog
 * configuration at the requested level. HandlePreviousAppCrash reports Unity's last crash report
 * as a fatal entry, enabling monitoring at Warn first when it is off. Close detaches the Unity
 * handlers, then flushes and shuts down NLog. Screen changes and FinishActivity are passed on to
 * the metadata manager.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Sydenor.Backend.Logging.Metrics.Common;
using Sydenor.Backend.Logging.Datadog;
using Sydenor.Backend.Settings;
using SydenorLib.Configurations;
using SydenorLib.Logging;
using SydenorLib.Utils;
using NLog;
using NLog.Config;
using NLog.Filters;
using NLog.Targets;
using UnityEngine;

namespace Sydenor.Backend.Logging
{
    public class LoggingManager : ILoggingManager
    {
        /// <summary>
        /// Used as the Name argument of every unobserved-task-exception entry.
        /// </summary>
        public const string TaskSchedulerUnhandledException = "TaskScheduler UnhandledException";
        private readonly ILoggingMetadataManager loggingMetadataManager;
        private ILogger log;

        private bool initialized;
        private IBuildConfig buildConfig;

        public LoggingManager(IBuildConfig config, ILoggingMetadataManager loggingMetadataManager)
        {
            this.loggingMetadataManager = loggingMetadataManager;

            Init(config);
        }

        private void Init(IBuildConfig config)
        {
            if (initialized) return;

            initialized = true;
            buildConfig = config;
            
            log = SydenorLogger.GetLogger(typeof(Sydenor.Backend.Logging.LoggingManager));

            // This handler stays attached after Close, which detaches only the two Unity handlers.
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // Removing before adding keeps this instance from being subscribed twice; the threaded
            // event can fire off the main thread.
            Application.logMessageReceivedThreaded -= LogMessageHandler;
            Application.logMessageReceivedThreaded += LogMessageHandler;

            Application.lowMemory -= LowMemoryHandler;
            Application.lowMemory += LowMemoryHandler;

            InitClients();
        }

        private void LowMemoryHandler()
        {
            log.Warn("Application indicate low memory.");
        }

        private void LogMessageHandler(string condition, string stacktrace, LogType type)
        {
            // Only LogType.Exception messages are forwarded; Unity errors, warnings and plain logs
            // are ignored here.
            if (type != LogType.Exception) return;

            var lb = log.ForErrorEvent()
                .Message(condition);
            if (!string.IsNullOrEmpty(stacktrace))
            {
                // Wrapping Unity's stack trace text lets NLog report it as the exception's
                // StackTrace.
                lb.Exception(new UnityUnhandledException(condition, stacktrace));
            }

            lb.Log();
        }

        public void SetScreenName(string screen)
        {
            SetUserMetadata("screen", screen);
            loggingMetadataManager.SetScreen(screen);
        }

        public void SetUser(string userId)
        {
            SetUserMetadata("userId", userId);
        }

        public void SetUserMetadata(string key, string value)
        {
        }

        public void Close()
        {
            Application.logMessageReceivedThreaded -= LogMessageHandler;
            Application.lowMemory -= LowMemoryHandler;

            // Failures while flushing or shutting down NLog are swallowed, so this block never
            // throws out of Close.
            try
            {
                LogManager.Flush();
                LogManager.Shutdown();
            }
            catch
            {
                // ignored
            }
        }

        public void FinishActivity()
        {
            loggingMetadataManager.FinishActivity();
        }
        
        private void InitClients()
        {
        }

        public void EnableMonitoring(DiagnosticsLevelType level)
        {
            // Returns early for None or when a "datadog" target already exists, so a later call
            // with another level leaves the existing rule unchanged.
            if (level == DiagnosticsLevelType.None) return;
            if (DataDogEnabled) return;

            var dataDogTarget = new DataDogTarget
            {
                Host = AppConfig.DatadogHost,
                ApiKey = AppConfig.DatadogApiKey,
                Layout = DataDogTarget.CreateDefaultLayout(),
                BatchSize = 20,
                IncludeGdc = true,
                TaskDelayMilliseconds = (int)TimeSpan.FromSeconds(20).TotalMilliseconds // 20 seconds
            };
            LogManager.Configuration.AddTarget("datadog", dataDogTarget);

            // Routes events from every logger, from the mapped level up to Fatal, to the Datadog
            // target.
            var loggingRule =
                new LoggingRule("*", level.ToLogLevel(), LogLevel.Fatal, dataDogTarget)
                {
                    FilterDefaultAction = FilterResult.Log,
                };
            // Events whose rendered layout repeats within 30 seconds are dropped, with the repeat
            // count kept in RepeatedCount and appended to the message. A UTC timestamp is added to
            // the layout only when sydenor_duration is set, so duration events render differently
            // and are not collapsed as repeats.
            loggingRule.Filters.Add(new WhenRepeatedFilter
            {
                Layout =
                "${level} ${logger} ${message} ${all-event-properties} ${when:when='${event-properties:item=sydenor_duration}'!='':inner=${date:universalTime=true:format=o} }",
                TimeoutSeconds = 30,
                Action = FilterResult.Ignore,
                FilterCountPropertyName = "RepeatedCount",
                FilterCountMessageAppendFormat = " | Repeated count: {0}"
            });
            LogManager.Configuration.LoggingRules.Add(loggingRule);
            LogManager.Configuration.Reload();
            // Makes loggers that already exist pick up the new rule.
            LogManager.ReconfigExistingLoggers();
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // An AggregateException is unpacked so each inner exception becomes its own log entry.
            foreach (var inner in e.Exception.InnerExceptions)
                TaskScheduler_UnobservedTaskException(sender, inner);
        }

        private void TaskScheduler_UnobservedTaskException(object sender, Exception ex)
        {
            // An ObjectDisposedException whose message mentions MobileAuthenticatedStream is
            // logged as a warning; every other unobserved exception is logged as an error.
            if (ex is ObjectDisposedException { Message: { } } objExc && objExc.Message.Contains("MobileAuthenticatedStream"))
            {
                log.Warn(ex, "{Name}: {Message}", TaskSchedulerUnhandledException, ex.StrictToString());
            }
            else
            {
                log.Error(ex, "{Name}: {Message}", TaskSchedulerUnhandledException, ex.StrictToString());
            }
        }

        /// <summary>
        /// Detection is by target name, so it depends on EnableMonitoring registering the target as
        /// "datadog".
        /// </summary>
        private static bool DataDogEnabled => LogManager.Configuration.AllTargets.Any(x => x.Name == "datadog");

        public void HandlePreviousAppCrash()
        {
            var lastReport = CrashReport.lastReport;
            if (lastReport == null) return;

            // Stored crash reports are removed before logging, so the same crash is not reported
            // again on the next start.
            CrashReport.RemoveAll();

            if (!DataDogEnabled)
            {
                // Turns monitoring on so the fatal entry below reaches Datadog even when
                // diagnostics were off.
                EnableMonitoring(DiagnosticsLevelType.Warn);
            }

            log.Fatal("App crash at time: {Time} and with text: {CrashText}", lastReport.time, lastReport.text);
        }
    }
}
