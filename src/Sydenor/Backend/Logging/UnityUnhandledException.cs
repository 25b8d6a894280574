/*
 * An exception carrying a stack trace supplied as text, which StackTrace returns in place of one
 * captured by the runtime.
 */
using System;

namespace Sydenor.Backend.Logging
{
    public class UnityUnhandledException : Exception
    {
        private readonly string stackTrace;

        public UnityUnhandledException(string message, string stackTrace) : base(message)
        {
            this.stackTrace = stackTrace;
        }

        public override string StackTrace => stackTrace;
    }
}
