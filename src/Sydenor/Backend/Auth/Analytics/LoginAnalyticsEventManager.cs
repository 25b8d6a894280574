/*
 * Reports login outcomes to analytics. Each send first registers context collectors on the shared
 * IAnalyticEventManager and then creates and sends an event named "login" or "login_failed". A
 * successful login adds a user context with Firebase UID and email, while a failed one adds only
 * the login context plus the failure reason. Both public methods catch every exception and only
 * log a warning, so analytics problems do not surface to the login flow.
 */
using System;
using JetBrains.Annotations;
using NLog;
using Sydenor.Backend.AnalyticsNew;
using Sydenor.Backend.Auth.AnalyticsNew;
using Sydenor.Backend.Auth.Model;
using Sydenor.Backend.User.Model;
using SydenorLib.Analytics;
using SydenorLib.Analytics.Context.Analytics;
using SydenorLib.Logging;
using System.Threading.Tasks;

namespace Sydenor.Backend.Auth.Analytics
{
    [UsedImplicitly]
    public class LoginAnalyticsEventManager : ILoginAnalyticsEventManager
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private readonly IAnalyticEventManager analyticEventManager;

        public LoginAnalyticsEventManager(IAnalyticEventManager analyticEventManager)
        {
            this.analyticEventManager = analyticEventManager;
        }

        public async Task SendLoginSucceededAsync(AuthType authType, IUserProfile userData)
        {
            try
            {
                // Contexts are registered before the event is sent; a null userData throws here
                // and ends in the warning below.
                CreateUserContext(userData);
                CreateLoginContext(authType);

                await SendEventAsync("login");
            }
            catch (Exception e)
            {
                Log.Warn(e, "Sending analytics event {Event} failed", "login");
            }
        }

        public async Task SendLoginFailedAsync(AuthType authType, string reason)
        {
            try
            {
                CreateLoginContext(authType);
                // The failure reason is attached by event name to login_failed; this path
                // registers no user context.
                analyticEventManager.RegisterEventFailedContext("login_failed", reason);

                await SendEventAsync("login_failed");
            }
            catch (Exception e)
            {
                Log.Warn(e, "Sending analytics event {Event} failed", "login_failed");
            }
        }

        private void CreateUserContext(IUserProfile userData)
        {
            analyticEventManager.CreateContextDataCollector<UserAnalyticsContextCollector>()
                                .WithFirebaseUID(userData.FirebaseUid)
                                .WithEmail(userData.Email)
                                .Register();
        }

        /// <summary>
        /// AutoLogin is true only for AuthType.UserId logins; the provider value comes from
        /// ToAnalyticValue.
        /// </summary>
        private void CreateLoginContext(AuthType authType)
        {
            analyticEventManager.CreateContextDataCollector<AuthenticationAnalyticsContextCollector>()
                                .WithProvider(authType.ToAnalyticValue())
                                .WithAutoLogin(authType == AuthType.UserId)
                                .Register();
        }

        private async Task SendEventAsync(string eventName)
        {
            await analyticEventManager.CreateEventDataCollector(eventName)
                                      .SendAsync();
        }
    }
}
