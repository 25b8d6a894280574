/*
 * Base exception for backend API failures; it only forwards its three constructors to
 * BackendException.
 */
using System;

namespace Sydenor.Backend.Api
{
    public class ApiException : BackendException
    {
        public ApiException()
        {
        }

        public ApiException(string message) : base(message)
        {
        }

        public ApiException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
