/*
 * Holds a message bound for a transport together with its Encoded bytes.
 */
using Platform.MessageBus.Abstract;


namespace Platform.MessageBus.Models
{
    public class OutgoingMessage
    {
        public IMessageBusTransport Transport { get; set; }

        public IMessage Message { get; set; }
        
        public IMessage Request { get; set; }


        public byte[] Encoded { get; set; }
    }
}
