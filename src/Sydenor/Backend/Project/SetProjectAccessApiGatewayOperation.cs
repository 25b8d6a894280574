/*
 * Builds the PUT request that sets who may ride a task's route and its content source, sending
 * both as strings in a JSON body. The body is attached in the constructor, and the result depends
 * on the status code alone.
 */
using System;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Project.Remote.Model;

namespace Sydenor.Backend.Project
{
    /// <summary>
    /// PUT /tasks/{taskId}/access: who may ride a published route and whether it is community or official content.
    /// </summary>
    internal class SetProjectAccessApiGatewayOperation : BaseUgcApiGatewayOperation<bool>
    {
        private const string TasksUriPath = "/tasks";

        public SetProjectAccessApiGatewayOperation(string projectCloudId, RouteAccessType accessType, RouteSourceType sourceType,
            CancellationToken cancellationToken = default)
            : base(HttpMethod.Put, $"{TasksUriPath}/{projectCloudId}/access", cancellationToken: cancellationToken)
        {
            Timeout = TimeSpan.FromSeconds(30);
            AcceptJsonAsResponse = true;
            // GetApiString converts each enum, so the body carries strings rather than numeric
            // enum values.
            SetJsonBody(new SetProjectAccessApiGatewayOperationBody
            {
                Accessibility = accessType.GetApiString(),
                ContentSource = sourceType.GetApiString()
            });
        }

        protected override Task<bool> ParseResponseAsync(HttpResponseMessage response)
        {
            // The body is not read: a 2xx status gives true and any other status gives false.
            return Task.FromResult(response.IsSuccessStatusCode);
        }

        private class SetProjectAccessApiGatewayOperationBody
        {
            [JsonPropertyName("accessibility")]
            public string Accessibility;
            [JsonPropertyName("contentSource")]
            public string ContentSource;
        }
    }
}
