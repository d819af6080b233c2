/*
 * Exception carrying a separate error-type string next to the usual message and inner exception,
 * so callers can branch on the kind of remote failure.
 */
using System;
using System.Runtime.Serialization;

namespace Platform.MessageBus.Implementation
{
    public class MessageBusRemoteErrorException : Exception
    {
        public MessageBusRemoteErrorException(string errortype)
        {
            ErrorType = errortype;
        }

        public MessageBusRemoteErrorException(string errortype, string message)
            : base(message)
        {
            ErrorType = errortype;
        }

        public MessageBusRemoteErrorException(string errortype, string message, Exception innerException)
            : base(message, innerException)
        {
            ErrorType = errortype;
        }

        /// <summary>
        /// Supports the standard serialization pattern. ErrorType is not set here.
        /// </summary>
        public MessageBusRemoteErrorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public string ErrorType { get; }
    }
}
