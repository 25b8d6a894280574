/*
 * Builds the POST request that publishes a project task and turns the JSON reply into the
 * published route's ID. The constructor sets the path, a 30-second timeout and the JSON accept
 * flag, and ParseResponseAsync reads the body as text and takes its routeId member.
 */
using System;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;

namespace Sydenor.Backend.Project
{
    /// <summary>
    /// POST /tasks/{taskId}/publish after the publish files are uploaded; returns the ID of the published route.
    /// </summary>
    internal class PublishProjectApiGatewayOperation : BaseUgcApiGatewayOperation<int>
    {
        private const string TasksUriPath = "/tasks";

        /// <summary>
        /// The ID goes into the path as given, so "abc" yields /tasks/abc/publish.
        /// </summary>
        public PublishProjectApiGatewayOperation(string projectCloudId, CancellationToken cancellationToken = default)
            : base(HttpMethod.Post, $"{TasksUriPath}/{projectCloudId}/publish", cancellationToken: cancellationToken)
        {
            Timeout = TimeSpan.FromSeconds(30);
            AcceptJsonAsResponse = true;
        }

        protected override async Task<int> ParseResponseAsync(HttpResponseMessage response)
        {
            string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Only routeId is taken from the deserialized reply.
            return content.ToObject<PublishProjectApiGatewayOperationResponse>().RouteId;
        }

        private class PublishProjectApiGatewayOperationResponse
        {
            [JsonPropertyName("routeId")]
            public int RouteId;
        }
    }
}
