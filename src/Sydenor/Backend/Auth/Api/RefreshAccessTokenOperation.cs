/*
 * Token request that trades a refresh token for a new OAuth2 token, honouring the caller's
 * cancellation token.
 */
using System.Threading;
using Sydenor.Backend.Auth.Model;
using Sydenor.Backend.Settings;

namespace Sydenor.Backend.Auth.Api
{
    public sealed class RefreshAccessTokenOperation : BaseTokenOperation
    {
        public RefreshAccessTokenOperation(string refreshToken, IOauthTokenOperationDataFactory dataFactory, CancellationToken cancellationToken = default) : base(
            dataFactory.CreateRefreshAccessTokenOperationData(refreshToken), cancellationToken)
        {
        }
    }
}
