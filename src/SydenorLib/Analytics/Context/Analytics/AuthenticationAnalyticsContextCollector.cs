/*
 * Collects sign-in details as context values, which go out with events only after Register is
 * called on the collector.
 */
namespace SydenorLib.Analytics.Context.Analytics
{
    /// <summary>
    /// Context "authentication": how the user signed in.
    /// </summary>
    public class AuthenticationAnalyticsContextCollector : BaseContextDataCollector
    {
        public AuthenticationAnalyticsContextCollector() : base("authentication")
        {
        }

        public AuthenticationAnalyticsContextCollector WithProvider(string provider)
        {
            SetValue("provider", provider);
            return this;
        }

        public AuthenticationAnalyticsContextCollector WithAutoLogin(bool autoLogin)
        {
            // Stored as a bool, so it is serialized as JSON true or false rather than as a string.
            SetValue("auto_login", autoLogin);
            return this;
        }
    }
}
