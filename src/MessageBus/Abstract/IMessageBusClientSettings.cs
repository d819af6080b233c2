/*
 * Client settings contract: a nullable enable flag and a service address.
 */
using System;

namespace Platform.MessageBus.Abstract
{
    public interface IMessageBusClientSettings
    {
        bool? IsEnabled { get; }
        String ServiceAddress { get; }
    }
}
