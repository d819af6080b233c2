namespace Platform.MessageBus.Extensions
{
    using Microsoft.Extensions.DependencyInjection;
    using Discovery;

    /// <summary>
    /// Extension methods to service collection for Locate Publisher.
    /// </summary>
    public static class IServicesCollectionExtensions
    {
        /// <summary>
        /// Configures the Location Publisher service to not use a discovery mechanism.
        /// </summary>
        /// <param name="services">The services.</param>
        /// <returns>IServiceCollection.</returns>
        public static IServiceCollection UseNoDiscovery(this IServiceCollection services)
        {
            // One NoDiscovery type backs both interfaces, but each registration is its own
            // singleton, so two instances are created.
            services.AddSingleton<IDiscoveryPublisher, NoDiscovery>();
            services.AddSingleton<IDiscoverySubscriber, NoDiscovery>();
            return services;
        }
    }
}
