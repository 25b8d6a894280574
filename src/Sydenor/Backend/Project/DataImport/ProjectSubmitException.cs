/*
 * Project submission error carrying a ProjectSubmitErrorCode. The code stays Unknown unless the
 * message-and-code constructor is used, which chains to the message constructor and then sets the
 * code.
 */
using System;

namespace Sydenor.Backend.Project.DataImport
{
    [Serializable]
    public class ProjectSubmitException : Exception
    {
        public ProjectSubmitErrorCode Error { get; } = ProjectSubmitErrorCode.Unknown;

        public ProjectSubmitException()
        {
        }

        public ProjectSubmitException(string message) : base(message)
        {
        }

        public ProjectSubmitException(string message, Exception inner) : base(message, inner)
        {
        }

        public ProjectSubmitException(string message, ProjectSubmitErrorCode error) : this(message)
        {
            this.Error = error;
        }
    }
}
