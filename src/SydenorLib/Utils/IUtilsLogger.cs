/*
 * Defines a logging sink with debug, info, warning and error levels, each taking a message
 * template with arguments and optionally an exception, plus a flag telling whether debug output is
 * enabled.
 */
using System;

namespace SydenorLib.Utils
{
    /// <summary>
    /// The logger the SydenorLib utilities write to; the application installs it in <see cref="UtilsLog.Logger"/>.
    /// </summary>
    public interface IUtilsLogger
    {
        /// <summary>
        /// Lets callers skip building costly debug arguments when debug messages would be
        /// discarded.
        /// </summary>
        bool IsDebugEnabled { get; }

        void Debug(string messageTemplate, params object[] args);

        void Debug(Exception exception, string messageTemplate, params object[] args);

        void Info(string messageTemplate, params object[] args);

        void Info(Exception exception, string messageTemplate, params object[] args);

        void Warn(string messageTemplate, params object[] args);

        void Warn(Exception exception, string messageTemplate, params object[] args);

        void Error(string messageTemplate, params object[] args);

        void Error(Exception exception, string messageTemplate, params object[] args);
    }
}
