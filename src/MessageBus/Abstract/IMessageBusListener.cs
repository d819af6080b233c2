/*
 * Contract for accepting incoming transports for a bus on a set of addresses, and for waiting
 * until listening has finished.
 */
using System.Threading.Tasks;
using System.Threading;
using Platform.MessageBus.Implementation;

namespace Platform.MessageBus.Abstract
{
    public interface IMessageBusListener
    {
        Task ListenAsync(MessageBusBase bus, string[] addresses, CancellationToken cancellationToken);
        Task WaitUntilFinishedAsync();
    }
}
