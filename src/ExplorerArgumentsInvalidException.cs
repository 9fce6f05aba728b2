/*
 * Serializable exception type that adds nothing to Exception; its four constructors pass the
 * message, inner exception or serialization data straight to the base class.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace FenveZa.CommsServer
{
    [Serializable]
    public class ExplorerArgumentsInvalidException : Exception
    {
        public ExplorerArgumentsInvalidException() { }

        public ExplorerArgumentsInvalidException(string message) : base(message) { }

        public ExplorerArgumentsInvalidException(string message, Exception innerException) : base(message, innerException) { }

        //Deserialization constructor

        protected ExplorerArgumentsInvalidException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
