/*
 * Registers the change monitor. Both factories are singletons, so all notifications share one
 * connection map, while notifications and connections are transient, so each resolve gives a new
 * instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.Sql.ChangeMonitor.Abstract;

namespace Platform.Sql.ChangeMonitor;


public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddQueryChangeNotifications( this IServiceCollection builder )
    {
        builder.AddSingleton<IQueryChangeNotificationFactory, QueryChangeNotificationFactory>();
        builder.AddTransient<IQueryChangeNotification, QueryChangeNotification>();
        builder.AddTransient<IQueryChangeConnection, QueryChangeConnection>();
        builder.AddSingleton<IQueryChangeConnectionFactory, QueryChangeConnectionFactory>();

        return builder;
    }
}
