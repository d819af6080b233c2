namespace Platform.MessageBus.Abstract
{
    /// <summary>
    /// A filter run by client buses; kept apart from the server filters in the service collection.
    /// </summary>
    public interface IMessageBusClientFilter : IMessageBusFilter
    {
    }
}
