/*
 * Sets the diagnostics level once, in the constructor, and uses it to choose between working and
 * no-op metric collectors and duration scopes. The level comes from app config when that gives
 * something other than None, and otherwise from the stored settings. Feature-flag messages only
 * update the stored settings; the readonly field does not change, so a new level takes effect the
 * next time a MetricManager is built. Monitoring is enabled on the logging manager for any level
 * except None.
 */
using System;
using Caliburn.Micro;
using JetBrains.Annotations;
using Sydenor.Backend.FeatureFlags;
using Sydenor.Backend.FeatureFlags.Messages;
using Sydenor.Backend.Settings;
using Sydenor.Backend.Storage;
using NLog;
using SydenorLib.Logging;

namespace Sydenor.Backend.Logging.Metrics.Common
{
    [UsedImplicitly]
    public class MetricManager : EventAggregatorSubscriber, IMetricManager,
        IHandle<FeatureFlagManagerInitializedMessage>, IHandle<FeatureFlagChangedMessage>
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        private readonly ILoggingMetadataManager metadataManager;
        private readonly ILogMetricDao dao;
        private readonly IMetricSender metricSender;
        /// <summary>
        /// Readonly, so it is fixed for this instance's lifetime; flag updates go only to storage.
        /// </summary>
        private readonly DiagnosticsLevelType level;

        public MetricManager(ILoggingMetadataManager metadataManager, ILoggingManager loggingManager, IStorageManager storageManager, IMetricSender metricSender = null)
        {
            this.metadataManager = metadataManager;
            this.metricSender = metricSender ?? new LogMetricSender();
            dao = new LogMetricDao(storageManager);
            // Must be set before IsEnabledLogging is read just below.
            level = GetDiagnosticsLevel();

            if (IsEnabledLogging)
            {
                loggingManager.EnableMonitoring(level);
            }
        }

        public IMetricDataCollector Create(MetricType type)
        {
            // Only Metrics and Debug give working collectors; Warn and Info enable logging but
            // return dummies here.
            if (!AreEnabledMetrics)
            {
                return new DummyMetricDataCollector();
            }
            // FPS is the only type with a working collector; every other type gets a dummy.
            return type switch
            {
                MetricType.FPS => new FpsMetricDataCollector(metadataManager, metricSender),
                _ => new DummyMetricDataCollector()
            };
        }
        private bool IsEnabledLogging => level != DiagnosticsLevelType.None;
        /// <summary>
        /// Warn and Info enable logging but not metrics, so they get no-op scopes and collectors.
        /// </summary>
        private bool AreEnabledMetrics => level is DiagnosticsLevelType.Metrics or DiagnosticsLevelType.Debug;
        
        /// <summary>
        /// CallerMemberName fills memberName with the calling method's name when the argument is
        /// omitted.
        /// </summary>
        public IDurationLogScope CreateDurationMetricScope(LogEventBuilder leb, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            if (!AreEnabledMetrics)
            {
                return new OffDurationLogScope();
            }
            return new DurationLogScope(leb, memberName);
        }
        
        public IHttpDurationLogScope CreateHttpDurationMetricScope(LogEventBuilder leb, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            if (!AreEnabledMetrics)
            {
                return new OffHttpDurationLogScope();
            }
            return new HttpDurationLogScope(leb, memberName);
        }

        public IIntervalDurationLogScope CreateIntervalDurationScope(LogEventBuilder leb, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            if (!AreEnabledMetrics)
            {
                return new OffIntervalDurationLogScope();
            }
            return new IntervalDurationLogScope(leb, memberName);
        }
        
        void IHandle<FeatureFlagManagerInitializedMessage>.Handle(FeatureFlagManagerInitializedMessage message)
        {
            // The flag is read once the flag manager is ready.
            UpdateDiagnosticsLevel();
        }
        
        void IHandle<FeatureFlagChangedMessage>.Handle(FeatureFlagChangedMessage message)
        {
            // Changes to other flags, and a null message, are ignored.
            if (message == null || !message.Flag.IsFeatureFlag(FeatureFlag.DiagnosticsLevel))
            {
                return;
            }
            UpdateDiagnosticsLevel();
        }
        private void UpdateDiagnosticsLevel()
        {
            try
            {
                // The flag manager is resolved when this runs; any failure in reading, loading or
                // saving is caught and logged as a warning.
                var value = ToDiagnosticsLevel(IoC.Get<IFeatureFlagManager>().GetString(FeatureFlag.DiagnosticsLevel));
                var enabled = value != DiagnosticsLevelType.None;
                var data = dao.Load();
                // Storage is written only when the level or the enabled state differs from what is
                // stored.
                if (data.Level != value || data.Enabled != enabled)
                {
                    data.Enabled = enabled;
                    data.Level = value;
                    dao.Save(data);
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Cannot update diagnostics level from feature flags");
            }
        }
        
        private static DiagnosticsLevelType ToDiagnosticsLevel(string flagValue)
        {
            // Matching ignores case, so "Metrics" maps to Metrics; null or an unknown string maps
            // to None.
            return flagValue?.ToLower() switch
            {
                "warn" => DiagnosticsLevelType.Warn,
                "info" => DiagnosticsLevelType.Info,
                "metrics" => DiagnosticsLevelType.Metrics,
                "debug" => DiagnosticsLevelType.Debug,
                _ => DiagnosticsLevelType.None
            };
        }
        
        private DiagnosticsLevelType GetDiagnosticsLevel()
        {
            // A non-None app config level overrides the stored settings.
            var level = GetDiagnosticsLevelFromAppConfig();
            if (level != DiagnosticsLevelType.None)
            {
                return level;
            }
            var internalData = dao.Load();
            
            // Stored data marked Enabled but with level None is upgraded to Metrics and saved, so
            // the enabled flag on its own turns metrics on.
            if (internalData.Enabled && internalData.Level == DiagnosticsLevelType.None)
            {
                internalData.Level = DiagnosticsLevelType.Metrics;
                dao.Save(internalData);
            }
            return internalData.Level;
        }

        private static DiagnosticsLevelType GetDiagnosticsLevelFromAppConfig()
        {
            try
            {
                // A conversion that throws is logged, and None is returned, so the stored settings
                // decide instead.
                return (DiagnosticsLevelType)AppConfig.DiagnosticsLevel;
            }
            catch (Exception e)
            {
                Log.Warn(e, "Cannot convert AppConfig:{AppConfigName} = {AppConfigValue} to DiagnosticLevel", nameof(AppConfig.DiagnosticsLevel), AppConfig.DiagnosticsLevel);
                return DiagnosticsLevelType.None;
            }
        }
    }
}
