/*
 * Resolves bus components from the dependency injection container on each call, returning every
 * registered implementation of a kind. Instance sharing depends on the lifetimes they were
 * registered with.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.Abstract;
using System;
using System.Collections.Generic;

namespace Platform.MessageBus.Implementation
{
    public class MessageBusFactory
        : IMessageBusFactory
    {
        public IServiceProvider ServiceProvider;

        public MessageBusFactory(IServiceProvider provider)
        {
            ServiceProvider = provider;
        }

        public IEnumerable<IMessageBusListener> CreateListeners() => ServiceProvider.GetServices<IMessageBusListener>();
        public IEnumerable<IMessageBusConnector> CreateConnectors() => ServiceProvider.GetServices<IMessageBusConnector>();
        public IEnumerable<IMessageBusServerFilter> GetServerFilters() => ServiceProvider.GetServices<IMessageBusServerFilter>();
        public IEnumerable<IMessageBusClientFilter> GetClientFilters() => ServiceProvider.GetServices<IMessageBusClientFilter>();

        public T CreateTransport<T>()
            where T : IMessageBusTransport => ServiceProvider.GetService<T>();
    }
}
