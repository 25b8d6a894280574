using System.Net.Http;

namespace Sydenor.Backend.Http.RequestManager.ContentSetup
{
    /// <summary>Makes a request body; called once per sent request, since a content can be sent only once.</summary>
    public interface IApiGatewayOperationContentSetup
    {
        HttpContent CreateHttpContent();
    }
}
