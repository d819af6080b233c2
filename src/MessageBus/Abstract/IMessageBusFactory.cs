/*
 * Contract that builds transports by their concrete type, produces the listener and connector
 * sets, and supplies the server-side and client-side filters.
 */
using System.Collections.Generic;

namespace Platform.MessageBus.Abstract
{
    public interface IMessageBusFactory
    {
        T CreateTransport<T>() where T : IMessageBusTransport;
        IEnumerable<IMessageBusListener> CreateListeners();
        IEnumerable<IMessageBusConnector> CreateConnectors();
        IEnumerable<IMessageBusServerFilter> GetServerFilters();
        IEnumerable<IMessageBusClientFilter> GetClientFilters();
    }
}
