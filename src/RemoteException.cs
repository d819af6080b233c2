/*
 * Carries a string named Type alongside the usual message, inner exception or serialized data;
 * each constructor takes that string first and otherwise matches a base Exception constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Platform
{
    public class RemoteException : Exception
    {
        public RemoteException(string type) { Type = type; }
        public RemoteException(string type, string message) : base(message) { Type = type; }
        public RemoteException(string type, SerializationInfo info, StreamingContext context) : base(info, context) { Type = type; }
        public RemoteException(string type, string message, Exception innerException) : base(message, innerException) { Type = type; }
        public string Type { get; }
    }
}
