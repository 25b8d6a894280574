/*
 * Exception for an unexpected HTTP response; ToString shows the numeric status and the raw body,
 * for example "Code: 404, Message: " followed by the response content.
 */
using System.Net;

namespace Sydenor.Backend.Api
{
    public class ApiWrongResponseException : BaseWrongApiResponseException
    {
        public ApiWrongResponseException(string message, HttpStatusCode statusCode, string rawResponseContent = null, System.Exception innerException = null) :
            base(message, statusCode, rawResponseContent, innerException)
        {
        }

        public override string ToString() => $"Code: {(int)HttpStatusCode}, Message: {RawResponseContent}";
    }
}
