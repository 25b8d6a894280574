/*
 * Exception for rejected project names, carrying an InvalidProjectNameErrorCode. Error stays
 * Unknown unless the (message, error) constructor is used.
 */
using System;
namespace Sydenor.Backend.Project {

    [Serializable]
    public class InvalidProjectNameException : Exception {
        public InvalidProjectNameErrorCode Error { get; } = InvalidProjectNameErrorCode.Unknown;

        public InvalidProjectNameException() { }
        public InvalidProjectNameException(string message) : base(message) { }
        public InvalidProjectNameException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Chains to the message-only constructor and then overwrites the Unknown default. This is
        /// the only constructor that sets Error.
        /// </summary>
        public InvalidProjectNameException(string message, InvalidProjectNameErrorCode error) : this (message) {
            Error = error;
        }
    }
}
