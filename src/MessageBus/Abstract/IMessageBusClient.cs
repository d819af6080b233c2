/*
 * Extends the bus contract with settable username and password credentials.
 */
namespace Platform.MessageBus.Abstract
{
    public interface IMessageBusClient : IMessageBus
    {
        string Username { get; set; }
        string Password { get; set; }
    }
}
