/*
 * Keys and values shared by the logging code: per-event property names, global property names, and
 * internal tag names with their values for environment, project, platform and activity.
 */
namespace Sydenor.Backend.Logging
{
    public static class LoggingConstants
    {
        /// <summary>
        /// Property names attached to single log events, such as metric info, durations, HTTP
        /// details, thread ids and cache state.
        /// </summary>
        public static class EventProperties
        {
            /// <summary>
            /// Contains info about metric, that was logged
            /// https://docs.sentry.io/clients/javascript/interface/#dynamic-sampling-rates
            /// </summary>
            public const string LogMetrics = "sydenor_metric";
            /// <summary>
            /// The keys mix two styles, snake_case with a sydenor_ prefix and PascalCase without
            /// one, so readers must use the exact strings.
            /// </summary>
            public const string Duration = "sydenor_duration";
            public const string Http = "sydenor_http";
            public const string ThreadId = "ThreadId";

            public const string FinishedThreadId = "finished_thread_id";
            public const string InCache = "InCache";
            public const string Refresh = "Refresh";
            public const string CacheName = "CacheName";
        }
        
        public static class GlobalProperties
        {
            /// <summary>
            /// Global Events properties
            /// https://documentation.bugsnag.com/platforms/unity/configuration-options/#sending-metadata
            /// https://documentation.bugsnag.com/platforms/unity/grouping-data/#custom-grouping-hash
            ///   - group by tags set
            /// </summary>
            public const string Tags = "sydenor_tags";
            public const string User = "sydenor_user";
        }
        
        /// <summary>
        /// Maximum number of custom tabs is 16
        /// </summary>
        internal static class CustomTagsNames
        {
            /// <summary>
            /// Eleven tag names are defined here, which leaves room for five more under the limit
            /// stated above. Each added tag uses one of those slots.
            /// </summary>
            internal const string Env = "env";
            internal const string Version = "version";
            internal const string Platform = "platform";
            internal const string Screen = "screen";
            internal const string Gpu = "gpu";
            internal const string Os = "os";
            internal const string Cpu = "cpu";
            internal const string ProjectId = "project_id";
            internal const string Route = "route";
            internal const string Activity = "activity";
            internal const string DeviceId = "device_id";
        }

        /// <summary>
        /// Values for the env tag. ProjectIdTagValues below has a matching Dev and Prod entry for
        /// each.
        /// </summary>
        internal static class EnvTagValues
        {
            internal const string Dev = "dev";
            internal const string Prod = "prod";
        }

        internal static class ProjectIdTagValues
        {
            internal const string Dev = "virtualtraining-dev";
            internal const string Prod = "virtualtraining-prod";
        }

        /// <summary>
        /// Values for the platform tag, all short lowercase names.
        /// </summary>
        internal static class PlatformTagValues
        {
            internal const string OsX = "osx";
            internal const string Win = "win";
            internal const string AppleIOs = "ios";
            internal const string AppleTvOs = "tvos";
            internal const string Android = "android";
            internal const string Unknown = "unknown";
        }
        
        /// <summary>
        /// Values for the activity tag. PacedRide is sent as "instant-ride", so its member name and
        /// its tag value differ.
        /// </summary>
        internal static class ActivityTagValues
        {
            internal const string Race = "race";
            internal const string GroupRide = "group-ride";
            internal const string Workout = "workout";
            internal const string FtpTest = "ftp-test";
            internal const string PacedRide = "instant-ride";
            internal const string TimeTrial = "time-trial";
            internal const string FreeRide = "free-ride";
            internal const string Training = "training"; // Test training only
        }
    }
}
