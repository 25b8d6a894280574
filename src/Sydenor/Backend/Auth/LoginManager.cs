/*
 * Signs a user in, either by email and password or by restoring the remembered user from the
 * stored persistence token. Both paths end in one shared setup: it installs the token, loads the
 * profile, saves or clears the remember-me settings, tags logging with the user id, loads feature
 * flags and passes the id to the remote projects manager. Logout undoes each of these steps. A
 * forced-logout message, handled on the UI thread, drops the remembered entry of the user it names
 * and logs out only when a session is active.
 */
using System;
using System.Threading.Tasks;
using Caliburn.Micro;
using JetBrains.Annotations;
using NLog;
using Sydenor.Backend.Api;
using Sydenor.Backend.Auth.OAuth2;
using Sydenor.Backend.FeatureFlags;
using Sydenor.Backend.Logging;
using Sydenor.Backend.Project.Remote;
using Sydenor.Backend.Settings;
using Sydenor.Backend.User;
using Sydenor.Backend.User.Model;
using SydenorLib.Logging;

namespace Sydenor.Backend.Auth
{
    /// <summary>
    /// Signs the user in (password, or the remembered user through the persistence token), sets up everything
    /// that belongs to the user (logging, feature flags, remote projects) and signs out, also when the server
    /// revokes the token (<see cref="ApiForceLogoutMessage"/>).
    /// </summary>
    [UsedImplicitly]
    public class LoginManager : ILoginManager, IHandle<ApiForceLogoutMessage>
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private readonly IAuthAdapter authAdapter;
        private readonly IOAuthTokenService tokenService;
        private readonly IUserPersistService persistService;
        private readonly IUserRefreshService refreshService;
        private readonly IUserProfileManager userProfileManager;
        private readonly AppSettingsManager settingsManager;
        private readonly IFeatureFlagManager featureFlagManager;
        private readonly LogOnceManager logOnceManager;
        private readonly ILoggingMetadataManager loggingMetadataManager;
        private readonly ILoggingManager loggingManager;

        /// <summary>
        /// This field is set only at the end of a successful setup and is cleared first in Logout.
        /// IsLogged and LoggedUserFirebaseUid both read it.
        /// </summary>
        private IUserProfile userProfile;

        /// <summary>
        /// Every dependency is required, and a null one throws ArgumentNullException. The
        /// subscription to the aggregator happens only after all checks have passed.
        /// </summary>
        public LoginManager(IEventAggregator messenger,
                            IAuthAdapter authAdapter,
                            IOAuthTokenService tokenService,
                            IUserPersistService persistService,
                            IUserRefreshService refreshService,
                            IUserProfileManager userProfileManager,
                            AppSettingsManager settingsManager,
                            IFeatureFlagManager featureFlagManager,
                            LogOnceManager logOnceManager,
                            ILoggingMetadataManager loggingMetadataManager,
                            ILoggingManager loggingManager)
        {
            this.authAdapter = authAdapter ?? throw new ArgumentNullException(nameof(authAdapter));
            this.tokenService = tokenService ?? throw new ArgumentNullException(nameof(tokenService));
            this.persistService = persistService ?? throw new ArgumentNullException(nameof(persistService));
            this.refreshService = refreshService ?? throw new ArgumentNullException(nameof(refreshService));
            this.userProfileManager = userProfileManager ?? throw new ArgumentNullException(nameof(userProfileManager));
            this.settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            this.featureFlagManager = featureFlagManager ?? throw new ArgumentNullException(nameof(featureFlagManager));
            this.logOnceManager = logOnceManager ?? throw new ArgumentNullException(nameof(logOnceManager));
            this.loggingMetadataManager = loggingMetadataManager ?? throw new ArgumentNullException(nameof(loggingMetadataManager));
            this.loggingManager = loggingManager ?? throw new ArgumentNullException(nameof(loggingManager));

            (messenger ?? throw new ArgumentNullException(nameof(messenger))).SubscribeBeginOnUIThread(this);
        }

        /// <summary>
        /// A profile without a user token, or a token without a profile, counts as not logged in.
        /// </summary>
        public bool IsLogged => userProfile != null && tokenService.HasUserToken;

        public string LoggedUserFirebaseUid => userProfile?.FirebaseUid;

        public async Task<IUserProfile> LoginLastLoggedUser()
        {
            // If Load returns null, the id is null and the method returns null without trying to
            // log in.
            var firebaseUid = settingsManager.Load()?.LoggedUserFirebaseUid;
            if (string.IsNullOrEmpty(firebaseUid))
            {
                Log.Info("Auth - no remembered user");
                return null;
            }

            return await LoginUserByFirebaseUid(firebaseUid);
        }

        public async Task<IUserProfile> LoginUserByFirebaseUid(string firebaseUid)
        {
            var settings = settingsManager.Load();
            // The restore goes ahead only if the settings exist, remember exactly this user and
            // hold a non-empty persistence token. Otherwise the method returns null and changes
            // nothing.
            if (settings == null || settings.LoggedUserFirebaseUid != firebaseUid || string.IsNullOrEmpty(settings.LoggedUserToken))
            {
                Log.Info("Auth - user {UserId} is not remembered", firebaseUid);
                return null;
            }

            var token = await persistService.GetRestoredUser(settings.LoggedUserToken);
            if (token == null)
            {
                // A failed restore throws the same invalid-grant exception type that stands for a
                // refresh token that is no longer valid.
                throw new OAuth2InvalidGrantException("invalid_grant", "Remembered login could not be restored");
            }

            // The stored persistence token is passed on, so setup does not ask for a new one.
            return await SetUpUserAsync(token, true, settings.LoggedUserToken);
        }

        public async Task<IUserProfile> LoginByPassword(string email, string password, bool rememberMe = true)
        {
            var token = await authAdapter.LoginByUserCredentialsAsync(email, password);
            if (token == null)
            {
                // A null token becomes an exception, so setup never runs without a token.
                throw new BackendException("No token received");
            }

            return await SetUpUserAsync(token, rememberMe, null);
        }

        public void Logout()
        {
            // The id is read before the profile is cleared, because LoggedUserFirebaseUid gets it
            // from the profile.
            var firebaseUid = LoggedUserFirebaseUid;
            Log.Info("Auth - logout of user {UserId}", firebaseUid);

            userProfile = null;
            featureFlagManager.OnUserLogout();
            tokenService.Logout();
            userProfileManager.Logout();
            loggingMetadataManager.UnregisterUser();
            loggingManager.SetUser(null);
            logOnceManager.SetUserId(null);

            // With no profile the id is null, and any remembered entry is kept.
            if (firebaseUid != null)
            {
                RemoveRememberMe(firebaseUid);
            }
        }

        public void RemoveRememberMe(string firebaseUid)
        {
            // The callback returns false and changes nothing when a different user is remembered.
            // It clears both the id and the token only for this user.
            settingsManager.SaveIf(s =>
            {
                if (s.LoggedUserFirebaseUid != firebaseUid)
                {
                    return false;
                }

                s.LoggedUserFirebaseUid = null;
                s.LoggedUserToken = null;
                return true;
            });
        }

        void IHandle<ApiForceLogoutMessage>.Handle(ApiForceLogoutMessage message)
        {
            Log.Warn("Auth - forced logout of user {UserId} [InvalidClient: {InvalidClient}]", message.FirebaseUid, message.InvalidClient);
            // The entry is removed even when no session is active, so a user who is only
            // remembered is forgotten too.
            if (message.FirebaseUid != null)
            {
                RemoveRememberMe(message.FirebaseUid);
            }

            // Logout also clears the current user's remembered entry. When that is the same user,
            // this second pass finds nothing left to clear.
            if (userProfile != null)
            {
                Logout();
            }
        }

        private async Task<IUserProfile> SetUpUserAsync(OAuth2Token token, bool rememberMe, string persistToken)
        {
            // The token is installed before the profile is loaded. If loading fails, the catch
            // below removes it again, so a failed login leaves no user token behind.
            tokenService.Init(token, refreshService);

            IUserProfile profile;
            try
            {
                profile = await userProfileManager.InitAsync();
            }
            catch
            {
                tokenService.Logout();
                throw;
            }

            var firebaseUid = profile.FirebaseUid;
            // A new persistence token is requested only for a password login with rememberMe; a
            // restored login reuses the one it has.
            if (rememberMe && persistToken == null)
            {
                persistToken = await persistService.GetPersistToken(token);
            }

            // Without rememberMe both values are set to null, which also forgets any user
            // remembered earlier.
            settingsManager.Save(s =>
            {
                s.LoggedUserFirebaseUid = rememberMe ? firebaseUid : null;
                s.LoggedUserToken = rememberMe ? persistToken : null;
            });

            loggingManager.SetUser(firebaseUid);
            loggingMetadataManager.RegisterUser(firebaseUid);
            logOnceManager.SetUserId(firebaseUid);

            userProfile = profile;
            await featureFlagManager.InitAsync(profile);
            // resolved here: RemoteProjectsManager needs ProjectsManager, which needs this ILoginManager
            IoC.Get<RemoteProjectsManager>().SetUser(firebaseUid);

            Log.Info("Auth - user {UserId} logged in [RememberMe: {RememberMe}]", firebaseUid, rememberMe);
            return profile;
        }
    }
}
