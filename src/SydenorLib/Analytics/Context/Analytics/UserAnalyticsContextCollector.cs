/*
 * Collects the signed-in user's identifiers as context values, which are attached to later events
 * only once Register is called.
 */
namespace SydenorLib.Analytics.Context.Analytics
{
    /// <summary>
    /// Context "user": who is signed in.
    /// </summary>
    public class UserAnalyticsContextCollector : BaseContextDataCollector
    {
        public UserAnalyticsContextCollector() : base("user")
        {
        }

        public UserAnalyticsContextCollector WithFirebaseUID(string firebaseUid)
        {
            SetValue("firebase_uid", firebaseUid);
            return this;
        }

        public UserAnalyticsContextCollector WithEmail(string email)
        {
            SetValue("email", email);
            return this;
        }
    }
}
