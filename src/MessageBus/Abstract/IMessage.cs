/*
 * Contract for a message with a settable header and untyped content that is read and written
 * through methods.
 */
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Abstract
{
    public interface IMessage
    {
        MessageHeader Header { get; set; }
        void SetContent(object data);
        object GetContent();
    }
}
