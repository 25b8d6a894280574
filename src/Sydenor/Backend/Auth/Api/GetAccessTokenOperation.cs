/*
 * Token request for username-and-password login; SydenorAuthAdapter passes the user's email as the
 * username.
 */
using System.Threading;
using Sydenor.Backend.Auth.Model;
using Sydenor.Backend.Settings;

namespace Sydenor.Backend.Auth.Api
{
    public sealed class GetAccessTokenOperation : BaseTokenOperation
    {
        public GetAccessTokenOperation(string username, string password, IOauthTokenOperationDataFactory dataFactory, CancellationToken cancellationToken = default)
            : base(dataFactory.CreateGetAccessTokenOperationData(username, password), cancellationToken)
        {
        }
    }
}
