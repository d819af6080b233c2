/*
 * Extension methods that pass client and server service types, and then the bus setup, into one
 * static builder, and return the same collection so calls can be chained. AddMessageBusClient and
 * AddMessageBusServer record a service under a name, which defaults to Client or Server.
 * UseMessageBus hands the collection and the configuration section to the builder.
 */
using Platform.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Rpc;

namespace Platform.MessageBus.Extensions
{
    public static class ServiceBuilderExtensions
    {
        /// <summary>
        /// One static builder serves every call in the process, so all registrations go into the
        /// same instance.
        /// </summary>
        private static MessageBusBuilder MessageBusBuilder = new MessageBusBuilder();

        public static IServiceCollection AddMessageBusClient<TService>(this IServiceCollection serviceCollection, string clientName = "Client")
        {
            MessageBusBuilder.AddClientService<TService>(clientName);
            return serviceCollection;
        }

        public static IServiceCollection AddMessageBusServer<TService>(this IServiceCollection serviceCollection, string serverName = "Server")
        {
            MessageBusBuilder.AddServerService<TService>(serverName);
            return serviceCollection;
        }

        public static IServiceCollection UseMessageBus(this IServiceCollection serviceCollection, IConfigurationSection configuration)
        {
            MessageBusBuilder.AddMessageBus(serviceCollection, configuration);
            return serviceCollection;
        }
    }
}
