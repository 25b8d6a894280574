/*
 * Exception carrying the HTTP status code beside the message and an optional inner exception.
 */
using System;

namespace ArApp.Bff.Client.Model.Exceptions
{
    public class BffApiException : Exception
    {
        public BffApiException(int statusCode, string message, Exception innerException = null) : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}
