namespace Platform.MessageBus.Abstract
{
    /// <summary>
    /// A filter run by server buses; kept apart from the client filters in the service collection.
    /// </summary>
    public interface IMessageBusServerFilter : IMessageBusFilter
    {
    }
}
