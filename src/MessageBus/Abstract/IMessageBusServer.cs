/*
 * Adds no members to IMessageBus; it only marks a bus type as a server.
 */
namespace Platform.MessageBus.Abstract
{
    public interface IMessageBusServer : IMessageBus
    {
    }
}
