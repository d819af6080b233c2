/*
 * Registration helpers for the service container. AddDbContext binds the settings from
 * configuration and then chains scoped services. The configurator fills an options builder, the
 * builder yields typed options, and the container builds the context, so each scope gets one
 * context and one set of options. AddQueryChangeNotificationsEF adds the base change-notification
 * services plus transient EF-aware notification and factory types.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.EntityFramework.Abstract;
using Platform.Sql.ChangeMonitor;

namespace Platform.EntityFramework.Implementation
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddDbContext<TContext, TSettings, TConfigure>(this IServiceCollection builder, IConfiguration configuration)
            where TContext : DbContext
            where TSettings : class
            where TConfigure : class, IDatabaseContextConfigure<TContext>
        {
            builder.Configure<TSettings>(configuration);

            builder.AddScoped<IDatabaseContextConfigure<TContext>, TConfigure>();

            // A fresh builder is made in each scope and filled by the TConfigure registered just
            // above; this runs the first time the builder is resolved in that scope.
            builder.AddScoped(p =>
            {
                var optionsBuilder = new DbContextOptionsBuilder<TContext>();
                p.GetService<IDatabaseContextConfigure<TContext>>().Configure(optionsBuilder);
                return optionsBuilder;
            });

            // The options come from that same scoped builder, so the options and the builder
            // always match within a scope.
            builder.AddScoped(p =>
            {
                return p.GetService<DbContextOptionsBuilder<TContext>>().Options;
            });

            // The container constructs TContext itself and can hand its constructor the
            // DbContextOptions<TContext> registered above.
            builder.AddScoped<TContext>();

            builder.AddScoped<IDatabaseContextFactory<TContext>, DatabseContextFactory<TContext>>();

            return builder;
        }

        public static IServiceCollection AddQueryChangeNotificationsEF(this IServiceCollection builder)
        {
            builder.AddQueryChangeNotifications();

            builder.AddTransient<IQueryChangeNotificationEF, QueryChangeNotificationEF>();

            builder.AddTransient<IQueryChangeNotificationFactoryEF, QueryChangeNotificationFactoryEF>();

            return builder;
        }
    }
}
