/*
 * Attribute placed on methods, properties or events to carry per-subject bus options. Every
 * argument is optional: name and timeout default to null, the message type to None, and the three
 * flags to false. The constructor stores each value unchanged in a getter-only property.
 */
using Platform.MessageBus.Abstract;
using System;

namespace Platform.MessageBus.Implementation
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
    public class MessageBusSubjectAttribute : Attribute
    {
        public MessageBusSubjectAttribute(string name = null, string timeout = null, MessageType messageType = MessageType.None, bool includeHostName = false, bool includeTimeout = false, bool ignore = false)
        {
            Name = name;
            MessageType = messageType;
            Timeout = timeout;
            IncludeHostName = includeHostName;
            IncludeTimeout = includeTimeout;
            Ignore = ignore;
        }

        public string Name { get; }
        public MessageType MessageType { get; }

        public bool IncludeHostName { get; }
        public bool IncludeTimeout { get; }
        public bool Ignore { get; }

        public string Timeout { get; }
    }
}
