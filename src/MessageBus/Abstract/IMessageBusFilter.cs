/*
 * Hooks that run when a transport connects, on each incoming message and on each outgoing message;
 * every hook receives the bus and returns a Task<bool>.
 */
using Platform.MessageBus.Models;
using System.Threading.Tasks;
using System.Threading;

namespace Platform.MessageBus.Abstract
{
    public interface IMessageBusFilter
    {
        Task<bool> ProcessTransportConnectedAsync(IMessageBus bus, IMessageBusTransport transport, CancellationToken cancellationToken);
        Task<bool> ProcessIncomingMessageAsync(IMessageBus bus, IncomingMessage message, CancellationToken cancellationToken);
        Task<bool> ProcessOutgoingMessageAsync(IMessageBus bus, OutgoingMessage message, CancellationToken cancellationToken);
    }
}
