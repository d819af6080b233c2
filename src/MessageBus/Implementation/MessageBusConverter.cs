/*
 * Turns bus messages into UTF-8 JSON and back. Mappings registered per topic, subject and message
 * type pick the typed class a payload is read into. Registration writes to a locked builder and
 * then publishes a fresh copy. Decoding reads that copy without taking a lock.
 */
using Platform.Json;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Platform.MessageBus.Implementation
{
    public class MessageBusConverter
        : IMessageBusConverter
    {
        private class MappingInfo
        {
            public Type ContentType { get; set; }
            public Type MessageType { get; set; }
            public Func<string, IMessage> Deserializer { get; set; }
        }

        private MethodInfo DeserializeMethodInfo;

        private Dictionary<string, MappingInfo> MappingsBuilder = new Dictionary<string, MappingInfo>();
        private IReadOnlyDictionary<string, MappingInfo> Mappings = new Dictionary<string, MappingInfo>();

        public MessageBusConverter()
        {
            // This is a static NetJSON switch, so it makes enums serialize as their names for all
            // NetJSON use in the process.
            NetJSON.UseEnumString = true;
            DeserializeMethodInfo = typeof(NetJSON).GetMethods()
                                        .FirstOrDefault(m => m.Name == "Deserialize" && m.IsGenericMethodDefinition && m.GetParameters().Count() == 1 && m.GetParameters().First().ParameterType == typeof(string));
        }

        private string GetKey(string topic, string subject, MessageType type)
        {
            // Topic "orders" and subject "create" give "orders.create." followed by the enum
            // member's name.
            return topic + "." + subject + "." + type;
        }

        private string GetKey(MessageHeader header) => GetKey(header.Topic, header.Subject, header.Type);

        public void AddMapping<T>(string topic, string subject, MessageType messageType)
        {
            var info = new MappingInfo()
            {
                ContentType = typeof(T),
                MessageType = typeof(Message<T>),
                Deserializer = (f) => NetJSON.Deserialize<Message<T>>(f)
            };

            lock (MappingsBuilder)
            {
                // Registering the same key again replaces the earlier mapping.
                MappingsBuilder[GetKey(topic, subject, messageType)] = info;
                // A new dictionary is published on each write, so a reader holding the old one
                // never sees a half-updated map.
                Mappings = MappingsBuilder.ToDictionary(k => k.Key, v => v.Value);
            };
        }

        public void AddMapping(string topic, string subject, MessageType messageType)
        {
            var info = new MappingInfo()
            {
                ContentType = null,
                MessageType = typeof(Message),
                Deserializer = (f) => NetJSON.Deserialize<Message>(f)
            };

            lock (MappingsBuilder)
            {
                MappingsBuilder[GetKey(topic, subject, messageType)] = info;
                Mappings = MappingsBuilder.ToDictionary(k => k.Key, v => v.Value);
            };
        }

        public byte[] EncodeMessage(Message message)
        {
            var raw = NetJSON.Serialize(message);
            return Encoding.UTF8.GetBytes(raw);
        }

        public byte[] EncodeMessage<T>(Message<T> message)
        {
            var raw = NetJSON.Serialize(message);
            return Encoding.UTF8.GetBytes(raw);
        }

        /// <summary>
        /// Only the first size bytes are decoded, so data may be a larger reused buffer.
        /// </summary>
        public IMessage DecodeMessage(byte[] data, int size)
        {
            var raw = Encoding.UTF8.GetString(data, 0, size);
            // The payload is parsed untyped first, just to read the header that selects the
            // mapping.
            var header = NetJSON.Deserialize<Message>(raw)?.Header;
            if (header == null)
                return null;

            if (!Mappings.TryGetValue(GetKey(header), out var info))
                return new Message() { Header = header };

            // The typed deserializer parses the whole text a second time.
            return info.Deserializer(raw);
        }
    }
}
