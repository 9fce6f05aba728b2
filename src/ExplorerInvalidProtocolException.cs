/*
 * Serializable exception type that adds nothing to Exception; its four constructors pass the
 * message, inner exception or serialization data straight through to the base class.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace FenveZa.CommsServer
{
    [Serializable]
    public class ExplorerInvalidProtocolException : Exception
    {
        public ExplorerInvalidProtocolException() { }

        public ExplorerInvalidProtocolException(string message) : base(message) { }

        public ExplorerInvalidProtocolException(string message, Exception innerException) : base(message, innerException) { }

        //Deserialization constructor

        protected ExplorerInvalidProtocolException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        
    }
}
