using System;
using System.Runtime.Serialization;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Exception class thrown by the Comms Server EcmpHelper class
    /// </summary>
    [Serializable]
    public class CommsServerException : Exception
    {
        /// <summary>
        /// standarad constructor - no message provided
        /// </summary>
        public CommsServerException()
        {
        }

        /// <summary>
        /// standarad constructor - exception message provided
        /// </summary>
        public CommsServerException(string message)
            :base(message)
        {
        }

        /// <summary>
        /// standarad constructor - exception message and inner exception provided
        /// </summary>
        /// <param name="message">The exception message</param>
        /// <param name="inner">The inner exception</param>
        public CommsServerException(string message, Exception inner)
            : base(message,inner)
        {
        }

        /// <summary>
        /// serialization constructor
        /// </summary>
        protected CommsServerException(
            SerializationInfo info, 
            StreamingContext context)
            : base(info,context)
        {
        }

    }

}
