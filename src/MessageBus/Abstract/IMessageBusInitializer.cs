/*
 * Contract for registering services into a DI collection from a configuration section.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.MessageBus.Abstract
{
    public interface IMessageBusInitializer
    {
        void Initialize(IServiceCollection serviceCollection, IConfigurationSection configuration);
    }
}
