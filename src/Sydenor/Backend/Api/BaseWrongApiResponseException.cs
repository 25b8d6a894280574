using System;
using System.Net;

namespace Sydenor.Backend.Api
{
    /// <summary>An HTTP response the API should not have given: its status code and raw body.</summary>
    public class BaseWrongApiResponseException : ApiException
    {
        /// <summary>
        /// The raw body is optional; the message and inner exception are passed to ApiException.
        /// </summary>
        public BaseWrongApiResponseException(string message, HttpStatusCode statusCode, string rawResponseContent = null,
            Exception innerException = null) : base(message, innerException)
        {
            HttpStatusCode = statusCode;
            RawResponseContent = rawResponseContent;
        }

        public HttpStatusCode HttpStatusCode { get; }

        /// <summary>
        /// Null when the body was not supplied.
        /// </summary>
        public string RawResponseContent { get; }
    }
}
