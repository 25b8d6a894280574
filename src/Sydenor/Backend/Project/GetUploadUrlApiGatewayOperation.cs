/*
 * Asks the server for a signed upload URL for one file of a cloud project. It sends GET
 * "/tasks/{projectCloudId}/upload-signed-url" with the file name and a bucket type as query
 * parameters. Parsing the reply returns the "url" field.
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
    internal class GetUploadUrlApiGatewayOperation : BaseUgcApiGatewayOperation<string>
    {
        private const string TasksUriPath = "/tasks";

        public GetUploadUrlApiGatewayOperation(string projectCloudId, string fileName, bool inputPhase, CancellationToken cancellationToken = default)
            : base(HttpMethod.Get, $"{TasksUriPath}/{projectCloudId}/upload-signed-url", cancellationToken: cancellationToken)
        {
            Timeout = TimeSpan.FromSeconds(30);
            AcceptJsonAsResponse = true;
            QueryParams.Add(new System.Collections.Generic.KeyValuePair<string, string>("resourceName", fileName));
            // inputPhase picks the bucket: true sends bucketType=input and false sends
            // bucketType=output.
            QueryParams.Add(new System.Collections.Generic.KeyValuePair<string, string>("bucketType", inputPhase ? "input" : "output"));
        }

        /// <summary>
        /// Reads the body as a string, deserializes it into the private response class and returns
        /// its Url.
        /// </summary>
        protected override async Task<string> ParseResponseAsync(HttpResponseMessage response)
        {
            string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var respData = content.ToObject<GetUploadUrlApiGatewayOperationResponse>();
            return respData.Url;
        }

        private class GetUploadUrlApiGatewayOperationResponse
        {
            [JsonPropertyName("url")]
            public string Url;
        }
    }
}
