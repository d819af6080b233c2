/*
 * Holds the routing fields of a message. Type, Topic and Subject select the handler, and RequestId
 * ties a response to its request; it stays null unless given. The constructors leave ErrorType and
 * ErrorMessage unset.
 */
namespace Platform.MessageBus.Models
{
    public class MessageHeader
    {
        public MessageHeader() { }

        public MessageHeader( Abstract.MessageType type, string topic, string subject, string requestId = null )
        {
            Type = type;
            Topic = topic;
            Subject = subject;
            RequestId = requestId;
        }


        public Abstract.MessageType Type { get; set; }

        public string Topic { get; set; }

        public string Subject { get; set; }

        public string RequestId { get; set; }


        public string ErrorType { get; set; }

        public string ErrorMessage { get; set; }
    }
}
