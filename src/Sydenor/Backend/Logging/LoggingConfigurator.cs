using System.IO;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Sydenor.Backend.Logging
{
    /// <summary>
    /// The program's NLog set-up, done once at start before anything logs: a console target and a log file
    /// (<c>&lt;logDir&gt;/sydenor.log</c>, 3 archives of 10 MB). <see cref="LoggingManager"/> adds the Datadog target later.
    /// </summary>
    public static class LoggingConfigurator
    {
        public const string LogFileName = "sydenor.log";

        private const string Layout =
            "${longdate} ${level:uppercase=true:padding=-5} [${threadid}] ${logger:shortName=true} - ${message}${onexception:${newline}${exception:format=tostring}}";

        public static void Configure(string logDir, bool debug)
        {
            var config = new LoggingConfiguration();
            // The debug flag lowers both targets to Debug; otherwise they start at Info.
            LogLevel minLevel = debug ? LogLevel.Debug : LogLevel.Info;

            var console = new ConsoleTarget("console") { Layout = Layout, Encoding = Encoding.UTF8 };
            config.AddRule(minLevel, LogLevel.Fatal, console);

            // Rolling archives at 10 * 1024 * 1024 = 10,485,760 bytes keep at most 3 old files
            // beside the live one. KeepFileOpen without ConcurrentWrites assumes a single writing
            // process.
            var file = new FileTarget("file")
            {
                FileName = Path.Combine(logDir, LogFileName),
                Layout = Layout,
                Encoding = Encoding.UTF8,
                ArchiveAboveSize = 10 * 1024 * 1024,
                MaxArchiveFiles = 3,
                ArchiveNumbering = ArchiveNumberingMode.Rolling,
                KeepFileOpen = true,
                ConcurrentWrites = false,
            };
            config.AddRule(minLevel, LogLevel.Fatal, file);

            // Assigning replaces any earlier configuration, so calling this after EnableMonitoring
            // drops the Datadog target.
            LogManager.Configuration = config;
        }
    }
}
