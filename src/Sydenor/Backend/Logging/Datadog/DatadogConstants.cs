/*
 * Names used when sending logs to Datadog: the default service, source, logger version, target
 * name and API host, plus the JSON attribute keys of each log event.
 */
namespace Sydenor.Backend.Logging.Datadog
{
    public static class DatadogConstants
    {
        public const string DefaultServiceValue = "sydenor-ugc";
        public const string DefaultSourceValue = "csharp";
        public const string DefaultLoggerVersion = "5.1.4";
        public const string TargetName = "datadog";
        /// <summary>
        /// Default Datadog API host, the domain of the EU site.
        /// </summary>
        public const string DefaultApiHost = "datadoghq.eu";

        /// <summary>
        /// JSON keys of a log event. Logger and Error name nested objects whose own keys follow
        /// them, so Message and ErrorMessage can share the string "message" without clashing.
        /// </summary>
        public static class Attributes
        {
            public const string Tags = "ddtags";
            public const string Source = "ddsource";
            public const string Service = "service";
            public const string Message = "message";

            /// <summary>
            /// Status, Date, Hostname, Service, Source and Tags match Datadog's reserved attribute
            /// names, which its intake reads for severity, timestamp, host and grouping.
            /// </summary>
            public const string Status = "status";
            public const string Date = "date";
            public const string User = "user";

            public const string Hostname = "hostname";

            public const string Logger = "logger";
            public const string LoggerVersion = "version"; // inside logger property
            public const string LoggerName = "name"; // inside logger property
            public const string LoggerThreadName = "thread_name"; // inside logger property
            public const string LoggerFinishedThreadName = "finished_thread_name"; // inside logger property

            public const string LoggerMethodName = "method_name"; // inside logger property

            public const string Duration = "duration";

            public const string Http = "http";

            public const string Error = "error";

            public const string ErrorKind = "kind"; // inside error property
            public const string ErrorMessage = "message"; // inside error property
            public const string ErrorStack = "stack"; // inside error property

            public const string Payload = "payload";
        }
    }
}
