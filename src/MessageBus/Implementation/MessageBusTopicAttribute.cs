/*
 * Attribute for interfaces holding topic name, version and versions strings. Each defaults to null
 * and is stored exactly as given.
 */
using System;

namespace Platform.MessageBus.Implementation
{
    [AttributeUsage(AttributeTargets.Interface)]
    public class MessageBusTopicAttribute : Attribute
    {
        public MessageBusTopicAttribute(string name = null, string version = null, string versions = null)
        {
            Name = name;
            Version = version;
            Versions = versions;
        }

        public string Name { get; }
        public string Version { get; }
        public string Versions { get; }
    }
}
