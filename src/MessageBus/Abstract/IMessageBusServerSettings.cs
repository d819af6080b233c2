/*
 * Server settings: a nullable enable flag, a service address and an optional registration
 * interval.
 */
using System;

namespace Platform.MessageBus.Abstract
{
    public interface IMessageBusServerSettings
    {
        bool? IsEnabled { get; }
        String ServiceAddress { get; }
        TimeSpan? RegistrationInterval { get; }
    }
}
