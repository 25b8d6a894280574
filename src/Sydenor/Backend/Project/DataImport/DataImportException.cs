/*
 * Import error carrying a DataImportErrorCode. The code stays Unknown unless the message-and-code
 * constructor is used, which chains to the message constructor and then sets the code.
 */
using System;

namespace Sydenor.Backend.Project.DataImport
{
    [Serializable]
    public class DataImportException : Exception
    {
        public DataImportErrorCode Error { get; } = DataImportErrorCode.Unknown;

        public DataImportException()
        {
        }

        public DataImportException(string message) : base(message)
        {
        }

        public DataImportException(string message, Exception inner) : base(message, inner)
        {
        }

        public DataImportException(string message, DataImportErrorCode error) : this(message)
        {
            this.Error = error;
        }
    }
}
