using Sydenor.Backend.User.Model;

namespace Sydenor.Backend.AnalyticsNew
{
    /// <summary>
    /// Creates common analytic dara for base SydenorStudio URI
    /// </summary>
    public interface IUgcAnalyticDataRegistration
    {
        /// <summary>
        /// Sets ID and e-mail of the logged user that will be send to the analytics. ID will be hashed after obtaining.
        /// </summary>
        void RegisterUser(IUserProfile user);
        
        /// <summary>
        /// Clears ID and e-mail of the user that will be send to the analytics.
        /// </summary>
        void UnregisterUser();
    }
}
