/*
 * Pairs a decoded message with the transport it arrived on and offers the header tests that
 * filters and generated server code use to pick messages.
 */
using Platform.MessageBus.Abstract;


namespace Platform.MessageBus.Models
{
    public class IncomingMessage
    {
        public IMessageBusTransport Transport { get; set; }

        public IMessage Message { get; set; }


        /// <summary>
        /// With no type argument only Command messages match, so a Request or Response with the
        /// same topic and subject is rejected.
        /// </summary>
        public bool Is( string topic, string subject )
        {
            return ( Message.Header.Topic == topic )
                && ( Message.Header.Subject == subject )
                && ( Message.Header.Type == MessageType.Command );
        }

        public bool Is( string topic, string subject, MessageType type )
        {
            return ( Message.Header.Topic == topic )
                && ( Message.Header.Subject == subject )
                && ( Message.Header.Type == type );
        }

        public bool IsResponse( string requestId )
        {
            return Message.Header.RequestId == requestId;
        }
    }
}
