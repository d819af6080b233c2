/*
 * Extends the converter with mappings that bind a service of type T to a server or a client, under
 * a cancellation token.
 */
using Platform.MessageBus.Models;
using System.Threading;

namespace Platform.MessageBus.Abstract
{
    public interface IMessageBusRpcMapper : IMessageBusConverter
    {
        void AddServerMapping<T>(IMessageBusServer server, T service, CancellationToken cancellationToken);
        void AddClientMapping<T>(IMessageBusClient client, T service, CancellationToken cancellationToken);
    }
}
