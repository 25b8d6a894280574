/*
 * Holds a text body, its encoding and its media type, and builds a new StringContent from them on
 * each call, so one setup can serve repeated sends.
 */
using System.Net.Http;
using System.Text;

namespace Sydenor.Backend.Http.RequestManager.ContentSetup
{
    public class ApiGatewayOperationStringContentSetup : IApiGatewayOperationContentSetup
    {
        private readonly string content;
        private readonly Encoding encoding;
        private readonly string mediaType;

        public ApiGatewayOperationStringContentSetup(string content, Encoding encoding, string mediaType)
        {
            this.content = content;
            this.encoding = encoding;
            this.mediaType = mediaType;
        }

        public HttpContent CreateHttpContent()
        {
            // A null text becomes an empty body instead of making the StringContent constructor
            // fail.
            return new StringContent(content ?? string.Empty, encoding, mediaType);
        }
    }
}
