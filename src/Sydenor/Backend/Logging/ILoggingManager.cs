/*
 * Controls the logging context: screen, user id and user metadata, diagnostics level, closing,
 * ending the current activity, and handling a crash from the previous run.
 */
using Sydenor.Backend.Logging.Metrics.Common;
using Sydenor.Backend.User.Model;

namespace Sydenor.Backend.Logging
{
    public interface ILoggingManager
    {
        void SetScreenName(string screen);

        /// <param name="userId">unique user identifier</param>
        void SetUser(string userId);

        void SetUserMetadata(string key, string value);
        
        void EnableMonitoring(DiagnosticsLevelType level);

        void Close();

        /// <summary>
        /// Finishes the current "activity"
        /// </summary>
        void FinishActivity();

        void HandlePreviousAppCrash();
    }
}
