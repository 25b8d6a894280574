/*
 * Checks the token service against a scripted refresh stub. An expired token is replaced through
 * the stub. A refused refresh publishes a forced-logout message, which this class receives as a
 * subscriber. A cancelled forced refresh leaves the stored token in place.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Sydenor.Backend.Api;
using Sydenor.Backend.Auth.AuthService;
using Sydenor.Backend.Auth.Model;
using Sydenor.Backend.Auth.OAuth2;
using Sydenor.Backend.Jwt;
using Sydenor.Backend.Utils.DateTimeHelper;
using Xunit;

namespace Sydenor.Tests
{
    /// <summary>The token service's rules: an expired access token is refreshed; a refused refresh logs the user out.</summary>
    public class TokenRefreshTests : IHandle<ApiForceLogoutMessage>
    {
        private readonly EventAggregator messenger = new EventAggregator();
        /// <summary>
        /// Null until Handle receives a logout message published through messenger.
        /// </summary>
        private ApiForceLogoutMessage forcedLogout;

        public void Handle(ApiForceLogoutMessage message)
        {
            forcedLogout = message;
        }

        [Fact]
        public async Task ExpiredTokenIsRefreshedAndRefusedRefreshForcesLogout()
        {
            messenger.Subscribe(this);
            var service = new SydenorOAuthTokenService(messenger, new CurrentDateTimeProvider(), new JwtTokenDataProvider());
            var refresh = new Refresher { Next = Token("fresh", 3600) };
            // An ExpiresIn of 0 makes the initial token already expired, so the next
            // GetAccessTokenAsync call has to go through the refresher.
            service.Init(Token("old", 0), refresh);

            Assert.Equal(Jwt("fresh"), await service.GetAccessTokenAsync(CancellationToken.None));
            // The stub records the refresh token it was given, which Token builds as "refresh-"
            // plus the name.
            Assert.Equal("refresh-old", refresh.AskedWith);
            // The uid is read from the user_id claim that Jwt placed in the new access token's
            // payload.
            Assert.Equal("uid-fresh", service.FirebaseUid);

            service.Init(Token("stale", 0), new Refresher { Error = new OAuth2InvalidGrantException("invalid_grant", "revoked") });

            await Assert.ThrowsAsync<OAuth2InvalidGrantException>(() => service.GetAccessTokenAsync(CancellationToken.None));
            // The logout message carries the uid of the token whose refresh was refused.
            Assert.Equal("uid-stale", forcedLogout.FirebaseUid);
            Assert.False(forcedLogout.InvalidClient);
            Assert.False(service.HasUserToken);

            // a caller that cancels while a forced refresh runs does not log the user out
            var pending = new Refresher { Pending = new TaskCompletionSource<OAuth2Token>() };
            service.Init(Token("live", 3600), pending);
            using var cts = new CancellationTokenSource();
            // force: true asks for a refresh although the live token has an hour left, and the
            // stub holds that refresh open on Pending.
            var call = service.GetAccessTokenAsync(cts.Token, force: true);
            cts.Cancel();
            // Completing the refresh after cancellation checks that the late result is not stored,
            // so the uid stays uid-live.
            pending.Pending.SetResult(Token("late", 3600));
            await Assert.ThrowsAsync<OperationCanceledException>(() => call);
            Assert.True(service.HasUserToken);
            Assert.Equal("uid-live", service.FirebaseUid);
        }

        private static OAuth2Token Token(string name, long expiresIn)
        {
            return new OAuth2Token(new OAuthTokenApiResponse
            {
                AccessToken = Jwt(name), RefreshToken = "refresh-" + name, ExpiresIn = expiresIn, TokenType = "Bearer"
            });
        }

        private static string Jwt(string name)
        {
            string Part(string json) => JwtHelper.Base64UrlEncode(Encoding.UTF8.GetBytes(json));
            // Builds a three-segment token whose payload carries user_id "uid-" plus the name,
            // with a fixed last segment.
            return Part("{\"alg\":\"HS256\"}") + "." + Part("{\"user_id\":\"uid-" + name + "\"}") + ".c2ln";
        }

        private class Refresher : IUserRefreshService
        {
            public OAuth2Token Next;
            public Exception Error;
            public TaskCompletionSource<OAuth2Token> Pending;
            public string AskedWith;

            public Task<OAuth2Token> Refresh(string refreshToken, CancellationToken ct = default)
            {
                AskedWith = refreshToken;
                // Pending takes precedence over Error, and Error over Next, so each stage of the
                // test sets only one of them.
                return Pending != null ? Pending.Task : Error != null ? Task.FromException<OAuth2Token>(Error) : Task.FromResult(Next);
            }
        }
    }
}
