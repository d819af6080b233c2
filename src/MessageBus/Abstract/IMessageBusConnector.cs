/*
 * Contract for opening an outgoing transport to an address on a given bus, and for waiting until
 * the connector has finished.
 */
using System.Threading.Tasks;
using System.Threading;
using Platform.MessageBus.Implementation;

namespace Platform.MessageBus.Abstract
{
    public interface IMessageBusConnector
    {
        Task<IMessageBusTransport> ConnectAsync(MessageBusBase bus, string address, CancellationToken cancellationToken);
        Task WaitUntilFinishedAsync();
    }
}
