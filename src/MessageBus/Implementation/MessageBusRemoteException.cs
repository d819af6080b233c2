using System;

namespace Platform.MessageBus.Implementation
{
    /// <summary>
    /// Describes an exception sent in from a microservice message bus.
    /// </summary>
    public class MessageBusRemoteException : Exception
    {
        /// <summary>
        /// The message goes to the base Exception, so Message returns the remote text; no inner
        /// exception is set, so no local stack from the remote side is kept.
        /// </summary>
        public MessageBusRemoteException(string type, int code, string message)
            : base(message)
        {
            // Values are stored as given, so a null type name stays null.
            ErrorCode = code;
            TypeName = type;
        }

        /// <summary>
        /// The numerical error code.
        /// </summary>
        public int ErrorCode { get; }

        /// <summary>
        /// The <see cref="System.Type.FullName"/> of the exception on the 
        /// remote MessageBus.
        /// </summary>
        public string TypeName { get; }
    }
}
