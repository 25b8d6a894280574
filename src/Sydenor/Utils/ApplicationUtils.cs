/*
 * Quits through the library routine, first setting a quitting flag in the logging manager's user
 * metadata when one is resolved.
 */
using Caliburn.Micro;
using Sydenor.Backend.Logging;

namespace Sydenor.Utils
{
    public static class ApplicationUtils
    {
        /// <inheritdoc cref="global::SydenorLib.Utils.ApplicationUtils.Quit"/>
        public static void Quit(int exitCode = 0)
        {
            IoC.Get<ILoggingManager>()?.SetUserMetadata("quitting", "true");
            global::SydenorLib.Utils.ApplicationUtils.Quit(exitCode);
        }
    }
}
