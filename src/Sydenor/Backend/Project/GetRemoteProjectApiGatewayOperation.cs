/*
 * Fetches one remote project with GET "/tasks/{projectCloudId}", using a 30-second timeout and
 * expecting JSON. With no ParseResponseAsync override, the base operation turns the reply into
 * RemoteProjectData.
 */
using System;
using System.Net.Http;
using System.Threading;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Project.Remote.Model;

namespace Sydenor.Backend.Project
{
    internal class GetRemoteProjectApiGatewayOperation : BaseUgcApiGatewayOperation<RemoteProjectData>
    {
        private const string TasksUriPath = "/tasks";

        public GetRemoteProjectApiGatewayOperation(string projectCloudId, CancellationToken cancellationToken = default)
            : base(HttpMethod.Get, $"{TasksUriPath}/{projectCloudId}", cancellationToken: cancellationToken)
        {
            Timeout = TimeSpan.FromSeconds(30);
            AcceptJsonAsResponse = true;
        }
    }
}
