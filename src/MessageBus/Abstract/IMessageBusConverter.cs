/*
 * Maps topic and subject pairs to message types, encodes messages to bytes, and decodes a buffer
 * of which only the first size bytes count.
 */
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Abstract
{
    public interface IMessageBusConverter
    {
        void AddMapping(string topic, string subject, MessageType type);
        void AddMapping<T>(string topic, string subject, MessageType type);
        byte[] EncodeMessage(Message message);
        byte[] EncodeMessage<T>(Message<T> message);
        IMessage DecodeMessage(byte[] data, int size);
    }
}
