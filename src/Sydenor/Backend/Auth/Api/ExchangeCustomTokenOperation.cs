/*
 * Token request that exchanges a custom token, such as the one the restore endpoint returns, for
 * an OAuth2 token.
 */
using System.Threading;
using Sydenor.Backend.Auth.Model;
using Sydenor.Backend.Settings;

namespace Sydenor.Backend.Auth.Api
{
    public sealed class ExchangeCustomTokenOperation : BaseTokenOperation
    {
        public ExchangeCustomTokenOperation(string customToken, IOauthTokenOperationDataFactory dataFactory, CancellationToken cancellationToken = default) : base(
            dataFactory.CreateExchangeCustomTokenOperationData(customToken), cancellationToken)
        {
        }
    }
}
