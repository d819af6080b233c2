/*
 * Defines message classes that pair a MessageHeader with content. Filters and generated server
 * code read the body of Message<T> through Content, or through GetContent on IMessage.
 * Constructors given only a topic and subject build a Command header whose request id is null.
 */
namespace Platform.MessageBus.Models
{
    public class Message : Abstract.IMessage
    {
        public Message() { }

        public Message( string topic, string subject )
        {
            Header = new MessageHeader( Abstract.MessageType.Command, topic, subject );
        }

        public Message( Abstract.MessageType type, string topic, string subject, string requestId )
        {
            Header = new MessageHeader( type, topic, subject, requestId );
        }


        public MessageHeader Header { get; set; }


        public void SetContent( object data )
        {

        }

        public object GetContent()
        {
            return null;
        }
    }

    public class Message<T> : Abstract.IMessage
    {
        public Message() { }

        public Message( string topic, string subject, T content )
        {
            Header = new MessageHeader( Abstract.MessageType.Command, topic, subject );
            Content = content;
        }

        public Message( Abstract.MessageType type, string topic, string subject, string requestId, T content )
        {
            Header = new MessageHeader( type, topic, subject, requestId );
            Content = content;
        }


        public MessageHeader Header { get; set; }

        public T Content { get; set; }


        public void SetContent( object data )
        {
            // The cast throws InvalidCastException when data is not a T, and
            // NullReferenceException when data is null and T is a value type.
            Content = (T)data;
        }

        public object GetContent()
        {
            return Content;
        }
    }
}
