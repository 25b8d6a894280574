/*
 * General exception of the backend. LoginManager throws it when a password login returns no token.
 */
using System;

namespace Sydenor.Backend
{
    public class BackendException : Exception
    {
        public BackendException()
        {
        }

        public BackendException(string message) : base(message)
        {
        }

        public BackendException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
