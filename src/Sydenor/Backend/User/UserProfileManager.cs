/*
 * Builds the signed-in user's profile from the claims of the current access token and caches it
 * for later calls. LoadAsync fetches the token, decodes its payload, copies seven claims into a
 * UserProfile and stores it. GetUserAsync reuses the cached profile when there is one, InitAsync
 * retries the load, and Logout drops the cache so the next GetUserAsync loads again. GetUser never
 * loads, so it returns null until a load has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Sydenor.Backend.Auth.OAuth2;
using Sydenor.Backend.Jwt;
using Sydenor.Backend.User.Model;
using SydenorLib.Logging;

namespace Sydenor.Backend.User
{
    /// <summary>
    /// Profile of the signed-in user, read from the claims of the access token
    /// (<c>user_id</c>, <c>email</c>, <c>name</c>, <c>given_name</c>, <c>family_name</c>, <c>country</c>, <c>locale</c>).
    /// </summary>
    public class UserProfileManager : IUserProfileManager
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private readonly IOAuthTokenProvider tokenProvider;
        private readonly IJwtTokenDataProvider jwtTokenDataProvider;

        /// <summary>
        /// Cached profile. Only a successful LoadAsync sets it and only Logout clears it; nothing
        /// locks it, so concurrent loads each overwrite it.
        /// </summary>
        private IUserProfile user;

        public UserProfileManager(IOAuthTokenProvider tokenProvider, IJwtTokenDataProvider jwtTokenDataProvider)
        {
            this.tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
            this.jwtTokenDataProvider = jwtTokenDataProvider ?? throw new ArgumentNullException(nameof(jwtTokenDataProvider));
        }

        public IUserProfile GetUser()
        {
            return user;
        }

        public async Task<IUserProfile> GetUserAsync(CancellationToken ct = default(CancellationToken))
        {
            return user ?? await LoadAsync(ct);
        }

        public async Task<IUserProfile> InitAsync(int attempts = 1)
        {
            // The loop has no exit condition and ends only by a return or an exception passing the
            // filter. With attempts = 3, failures on attempts 1 and 2 are logged and retried, and
            // a failure on attempt 3 propagates. An attempts value of 0 or less behaves like 1.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return await LoadAsync(CancellationToken.None);
                }
                catch (Exception e) when (attempt < attempts)
                {
                    Log.Warn(e, "Loading of user profile failed, attempt {Attempt} of {Attempts}", attempt, attempts);
                }
            }
        }

        public void Logout()
        {
            user = null;
        }

        private async Task<IUserProfile> LoadAsync(CancellationToken ct)
        {
            var accessToken = await tokenProvider.GetAccessTokenAsync(ct);
            var claims = jwtTokenDataProvider.Decode(accessToken).Payload;

            var profile = new UserProfile
            {
                FirebaseUid = GetClaim(claims, "user_id"),
                Email = GetClaim(claims, "email"),
                Username = GetClaim(claims, "name"),
                FirstName = GetClaim(claims, "given_name"),
                LastName = GetClaim(claims, "family_name"),
                CountryCode = GetClaim(claims, "country"),
                LanguageCode = GetClaim(claims, "locale")
            };

            // The user id is the only required claim; a profile without it is thrown away before
            // it can replace the cache.
            if (string.IsNullOrEmpty(profile.FirebaseUid))
            {
                throw new InvalidOperationException("Access token has no user_id claim");
            }

            user = profile;
            return profile;
        }

        private static string GetClaim(IReadOnlyDictionary<string, object> claims, string name)
        {
            // A missing claim and a null claim value both give null; other values, such as
            // numbers, become their ToString text.
            return claims.TryGetValue(name, out var value) ? value?.ToString() : null;
        }
    }
}
