/*
 * Holds the current OAuth2 token in memory and keeps it fresh. Callers get an access token through
 * GetAccessTokenAsync, which waits for any running refresh, fails when no token is held, and
 * refreshes when the token is expired or a refresh is forced. RefreshAsync refreshes early in the
 * background on a schedule that NextTokenRefreshTime derives from each new token's expiry. Every
 * token change goes through SetUserToken, which publishes ApiAccessTokenChangedMessage, and failed
 * forced refreshes clear the token and publish ApiForceLogoutMessage. Init supplies the
 * IUserRefreshService that every refresh calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using NLog;
using Sydenor.Backend.Api;
using Sydenor.Backend.Auth.Messages;
using Sydenor.Backend.Auth.OAuth2;
using Sydenor.Backend.Jwt;
using Sydenor.Backend.Jwt.Model;
using Sydenor.Backend.Refreshing;
using Sydenor.Backend.Settings;
using Sydenor.Backend.Utils;
using Sydenor.Backend.Utils.DateTimeHelper;
using SydenorLib.Logging;
using SydenorLib.Utils.Threading;

namespace Sydenor.Backend.Auth.AuthService
{
    public class SydenorOAuthTokenService : EventAggregatorSubscriber,
                                          IOAuthTokenService,
                                          IOAuthTokenProvider,
                                          IRefreshable
    {
        /// <summary>
        /// Token in use, null when logged out; it is replaced only in SetUserToken, through
        /// Interlocked.Exchange.
        /// </summary>
        private OAuth2Token token;

        private IUserRefreshService userRefreshService;
        /// <summary>
        /// Three wrappers around the refresh paths: refreshTokenTask runs RefreshTokenAsync for
        /// expired tokens, forceRefreshTokenTask runs ForceRefreshTokenAsync, which applies the
        /// result and handles failures, and refreshTokenInternalTask runs the bare network refresh
        /// that both the forced and the background path await.
        /// </summary>
        private readonly OnlyOneTask<bool> refreshTokenTask;
        private readonly OnlyOneTask<bool> forceRefreshTokenTask;
        private readonly OnlyOneTask<OAuth2Token> refreshTokenInternalTask;

        private readonly ICurrentDateTimeProvider currentDateTimeProvider;
        private readonly IJwtTokenDataProvider jwtTokenDataProvider;

        /// <summary>
        /// Schedule for background refreshes: NextTokenRefreshTime arms it, SetUserToken(null)
        /// stops it, and RefreshAsync consults it.
        /// </summary>
        private readonly ConstantRetryCheck accessTokenRefreshCheck;

        private static readonly ILogger Log = SydenorLogger.GetLogger();

        /// <summary>
        /// Debug output needs both the logger's debug level and the DebugUserAuth setting.
        /// </summary>
        private static bool IsDebugLoggingEnabled => Log.IsDebugEnabled && AppConfig.DebugUserAuth;

        public SydenorOAuthTokenService(IEventAggregator messenger,
                                      ICurrentDateTimeProvider currentDateTimeProvider,
                                      IJwtTokenDataProvider jwtTokenDataProvider) : base(messenger, true)
        {
            this.currentDateTimeProvider = currentDateTimeProvider ?? throw new ArgumentNullException(nameof(currentDateTimeProvider));
            this.jwtTokenDataProvider = jwtTokenDataProvider ?? throw new ArgumentNullException(nameof(jwtTokenDataProvider));
            refreshTokenTask = new OnlyOneTask<bool>(RefreshTokenAsync);
            forceRefreshTokenTask = new OnlyOneTask<bool>(ForceRefreshTokenAsync);
            refreshTokenInternalTask = new OnlyOneTask<OAuth2Token>(InternalRefreshTokenAsync);
            accessTokenRefreshCheck = new ConstantRetryCheck(this.currentDateTimeProvider);
        }

        public bool HasUserToken => token != null;
        public bool HasValidUserAccessToken => token != null && token.IsAccessTokenValid();
        public string FirebaseUid { get; private set; }
        public DateTime? TokenExpiration => token?.ExpiredAt;

        /// <summary>
        /// May throw OAuth2InvalidGrantException from CheckAsync when no token is held; otherwise
        /// it returns whatever token is current once the check finishes, and force=true refreshes
        /// even an unexpired token.
        /// </summary>
        public async Task<string> GetAccessTokenAsync(CancellationToken ct, bool force = false)
        {
            ct.ThrowIfCancellationRequested();

            await CheckAsync(force, ct);

            ct.ThrowIfCancellationRequested();

            return GetAccessToken();
        }

        public void InvalidateGrantToken(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Starts a forced refresh without awaiting it here; if it fails,
            // ForceRefreshTokenAsync clears the token and publishes a logout message.
            forceRefreshTokenTask.GetOrInvokeAsync(ct).AsyncCall();
        }

        /// <summary>
        /// Starts a non-forced check without waiting for it and returns a container bound to this
        /// service and the cancellation token.
        /// </summary>
        public IOAuthTokenContainer GetTokenContainer(CancellationToken ct)
        {
            CheckAsync(false, ct).AsyncCall();
            return new OAuthTokenOnTimeContainer(this, ct);
        }

        /// <summary>
        /// The refresh service is set before the token so that later refreshes have a service to
        /// call; Logout calls Init(null, null) to clear both.
        /// </summary>
        public void Init(OAuth2Token newToken, IUserRefreshService refreshService)
        {
            userRefreshService = refreshService;
            SetUserToken(newToken);
        }

        /// <summary>
        /// A new token whose access token string equals the held one replaces the stored object but
        /// publishes nothing and keeps the current refresh schedule. A null token stops scheduled
        /// refreshes, publishes a null-token message only when a token was held, and clears
        /// FirebaseUid.
        /// </summary>
        public void SetUserToken(OAuth2Token newToken)
        {
            if (newToken != null)
            {
                if (!string.Equals(newToken.AccessToken, token?.AccessToken))
                {
                    UpdateFirebaseUserUid(newToken.AccessToken);
                    // Published before the field is swapped below, so handlers running on this
                    // thread still read the previous token through GetAccessToken.
                    messenger.PublishOnCurrentThread(new ApiAccessTokenChangedMessage(FirebaseUid, newToken.AccessToken));
                    NextTokenRefreshTime(newToken);
                }
            }
            else
            {
                accessTokenRefreshCheck.Stop();

                if (token != null)
                {
                    messenger.PublishOnCurrentThread(new ApiAccessTokenChangedMessage(FirebaseUid, null));
                }

                FirebaseUid = null;
            }

            Interlocked.Exchange(ref token, newToken);
        }

        /// <summary>
        /// Reads the user_id claim from the decoded JWT payload; any exception while decoding or
        /// reading the claim is logged and leaves FirebaseUid null instead of propagating.
        /// </summary>
        private void UpdateFirebaseUserUid(string accessTokenValue)
        {
            try
            {
                JwtToken decodedAccessToken = jwtTokenDataProvider.Decode(accessTokenValue);
                FirebaseUid = decodedAccessToken.Payload["user_id"].ToString();
            }
            catch (Exception e)
            {
                Log.Error(e, "Application can not parse FUID");
                FirebaseUid = null;
            }
        }

        public void Logout()
        {
            Init(null, null);
            FirebaseUid = null;
        }

        /// <summary>
        /// Background refresh called through IRefreshable. It does nothing when no token is held,
        /// when accessTokenRefreshCheck says no attempt is due, or when Get reports a forced or
        /// bare refresh already under way.
        /// </summary>
        public async Task RefreshAsync()
        {
            if (token == null)
            {
                return;
            }

            if (!accessTokenRefreshCheck.CheckRetry())
            {
                return;
            }

            var forceRefreshTask = forceRefreshTokenTask.Get();
            if (forceRefreshTask != null)
            {
                return;
            }

            var refreshTask = refreshTokenInternalTask.Get();
            if (refreshTask != null)
            {
                return;
            }

            // background/silent refresh to avoid failing main calls 
            try
            {
                // The result goes straight to SetUserToken, so a null result clears the token;
                // exceptions are only debug-logged and leave the current token in place.
                var refreshResult = await refreshTokenInternalTask.GetOrInvokeAsync();
                OnTokenRefreshed(refreshResult);
            }
            catch (Exception e)
            {
                if (IsDebugLoggingEnabled)
                {
                    Log.Debug(e, "Auth - Unable to refresh token [ExpiredAt: {ExpiredAt}]", token?.ExpiredAt);
                }
            }
        }

        internal OAuth2Token GetOAuth2Token()
        {
            return token;
        }

        internal string GetAccessToken()
        {
            return token?.AccessToken;
        }

        /// <summary>
        /// Waits for any running expiry or forced refresh first so the checks below see the latest
        /// token. An expired token goes through refreshTokenTask and returns; otherwise force
        /// starts a forced refresh, and an unexpired token without force needs no network call.
        /// </summary>
        private async Task CheckAsync(bool force, CancellationToken ct)
        {
            await refreshTokenTask.AwaitIfRunningAsync();
            await forceRefreshTokenTask.AwaitIfRunningAsync();

            if (token == null)
            {
                throw new OAuth2InvalidGrantException("invalid_firebase_token", "No Auth token available in SydenorOAuthTokenService");
            }

            if (token.IsExpiredNow())
            {
                await refreshTokenTask.GetOrInvokeAsync(ct);
                return;
            }

            if (force)
            {
                await forceRefreshTokenTask.GetOrInvokeAsync(ct);
            }
        }

        /// <summary>
        /// Published while FirebaseUid still names the user, because the callers clear the token
        /// only afterwards.
        /// </summary>
        private void OnInvalidGrant()
        {
            Log.Warn("OAuth: user must login again, id: {UserId}", FirebaseUid);
            messenger.PublishOnCurrentThread(new ApiForceLogoutMessage(FirebaseUid, false));
        }

        /// <summary>
        /// InvalidClient=true separates a rejected client, logged as an invalid app version, from a
        /// lost grant.
        /// </summary>
        private void OnInvalidClient()
        {
            Log.Warn("OAuth: invalid app version: {UserId}", FirebaseUid);
            messenger.PublishOnCurrentThread(new ApiForceLogoutMessage(FirebaseUid, true));
        }

        private void OnTokenRefreshed(OAuth2Token result)
        {
            SetUserToken(result);
        }

        /// <summary>
        /// Returns false when there is no refresh service or token, or when cancelled. After
        /// waiting for any forced refresh, it goes to the forced path only if the token is still
        /// expired, since that refresh may already have replaced it; otherwise it returns true
        /// without a network call.
        /// </summary>
        private async Task<bool> RefreshTokenAsync(CancellationToken ct)
        {
            if (userRefreshService == null || token == null || ct.IsCancellationRequested)
            {
                return false;
            }

            await forceRefreshTokenTask.AwaitIfRunningAsync();
            if (ct.IsCancellationRequested)
            {
                return false;
            }

            if (token.IsExpiredNow())
            {
                return await forceRefreshTokenTask.GetOrInvokeAsync(ct);
            }

            if (ct.IsCancellationRequested)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every failure except cancellation publishes a logout message, clears the token and
        /// throws, with an unexpected exception rewrapped as OAuth2InvalidGrantException carrying
        /// its message. Cancellation, even after the network call returned, yields false and
        /// discards the result.
        /// </summary>
        private async Task<bool> ForceRefreshTokenAsync(CancellationToken ct)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                OAuth2Token result = await refreshTokenInternalTask.GetOrInvokeAsync(ct);
                ct.ThrowIfCancellationRequested();
                OnTokenRefreshed(result);
                return true;
            }
            catch (OAuth2InvalidClientException)
            {
                OnInvalidClient();
                SetUserToken(null);
                throw;
            }
            catch (OAuth2InvalidGrantException)
            {
                OnInvalidGrant();
                SetUserToken(null);
                throw;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception e)
            {
                OnInvalidGrant();
                SetUserToken(null);
                throw new OAuth2InvalidGrantException("invalid_firebase_token", "Failed to refresh access token. Error [" + e.Message + "]");
            }
        }

        /// <summary>
        /// The refresh token is read when the refresh starts; with no token held the refresh
        /// service receives null.
        /// </summary>
        private async Task<OAuth2Token> InternalRefreshTokenAsync()
        {
            if (IsDebugLoggingEnabled)
            {
                Log.Debug("Auth - Try to refresh OAuth2 token [ExpiredAt: {ExpiredAt}]", token?.ExpiredAt);
            }

            return await userRefreshService.Refresh(token?.RefreshToken);
        }

        /// <summary>
        /// Schedules the first background refresh at five sixths of the remaining lifetime and
        /// further attempts every thirty-sixth of it. For example, 60 minutes left gives a first
        /// attempt after 50 minutes and an interval of 100 seconds. A null or already expired token
        /// schedules nothing.
        /// </summary>
        private void NextTokenRefreshTime(OAuth2Token token)
        {
            if (token == null)
            {
                return;
            }

            var timeNow = currentDateTimeProvider.GetNow();
            var remainingTimeToExpiration = token.ExpiredAt - timeNow;

            if (remainingTimeToExpiration.TotalMilliseconds <= 0)
            {
                return;
            }

            var nextRefreshTime = new DateTime(timeNow.Ticks + (remainingTimeToExpiration.Ticks * 5L / 6L), DateTimeKind.Utc);
            var tokenRefreshInterval = new TimeSpan(remainingTimeToExpiration.Ticks / 36L);

            accessTokenRefreshCheck.Activate(tokenRefreshInterval, nextRefreshTime);
            if (IsDebugLoggingEnabled)
            {
                Log.Debug("Auth - New access token has been set. The first refresh will be at {Start:o} UTC with interval {Interval} for further attempts",
                          nextRefreshTime,
                          tokenRefreshInterval);
            }
        }
    }
}
