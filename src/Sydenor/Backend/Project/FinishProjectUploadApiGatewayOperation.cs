/*
 * Tells the server that uploads for a cloud project are finished, by POSTing with no body to
 * "/tasks/{projectCloudId}/upload-completed". The result is only whether the response status
 * counts as success.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.Http.RequestManager;

namespace Sydenor.Backend.Project
{
    internal class FinishProjectUploadApiGatewayOperation : BaseUgcApiGatewayOperation<bool>
    {
        private const string TasksUriPath = "/tasks";

        public FinishProjectUploadApiGatewayOperation(string projectCloudId, CancellationToken cancellationToken = default)
            : base(HttpMethod.Post, $"{TasksUriPath}/{projectCloudId}/upload-completed", cancellationToken: cancellationToken)
        {
            Timeout = TimeSpan.FromSeconds(30);
            AcceptJsonAsResponse = true;
        }

        protected override Task<bool> ParseResponseAsync(HttpResponseMessage response)
        {
            // IsSuccessStatusCode is true for status codes 200 to 299. The response body is never
            // read.
            return Task.FromResult(response.IsSuccessStatusCode);
        }
    }
}
