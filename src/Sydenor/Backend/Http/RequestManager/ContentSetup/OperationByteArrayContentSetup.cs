/*
 * Holds raw bytes and a media type, and builds a new ByteArrayContent with that Content-Type
 * header for each request.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace Sydenor.Backend.Http.RequestManager.ContentSetup
{
    public class OperationByteArrayContentSetup : IApiGatewayOperationContentSetup
    {
        private readonly byte[] data;
        private readonly string mediaType;

        public OperationByteArrayContentSetup(byte[] data, string mediaType = "application/octet-stream")
        {
            this.data = data;
            this.mediaType = mediaType;
        }

        public HttpContent CreateHttpContent()
        {
            // Null data is sent as an empty body rather than failing.
            var content = new ByteArrayContent(data ?? new byte[0]);
            // MediaTypeHeaderValue rejects a null or malformed media type, so such an error shows
            // only when the content is built.
            content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
            return content;
        }
    }
}
