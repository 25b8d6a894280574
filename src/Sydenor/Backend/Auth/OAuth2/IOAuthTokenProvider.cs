using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend.Auth.OAuth2
{
    /// <summary>
    /// Gives the access token of the signed-in user to API calls, refreshing it when needed.
    /// </summary>
    public interface IOAuthTokenProvider
    {
        bool HasUserToken { get; }

        bool HasValidUserAccessToken { get; }

        string FirebaseUid { get; }

        DateTime? TokenExpiration { get; }

        Task<string> GetAccessTokenAsync(CancellationToken ct, bool force = false);

        void InvalidateGrantToken(CancellationToken ct);

        IOAuthTokenContainer GetTokenContainer(CancellationToken ct);
    }
}
