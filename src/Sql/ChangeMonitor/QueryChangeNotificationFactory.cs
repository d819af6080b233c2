/*
 * Hands out notification objects by resolving them from the service provider. Because the
 * registration is transient, each Create call returns a new instance with its own generated
 * identifier.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Platform.Sql.ChangeMonitor.Abstract;

namespace Platform.Sql.ChangeMonitor;

public class QueryChangeNotificationFactory : IQueryChangeNotificationFactory
{
    #region Dependency

    private readonly IServiceProvider Provider;

    public QueryChangeNotificationFactory(IServiceProvider provider)
    {
        // Save dependency injection
        this.Provider = provider;
    }
    #endregion

    #region Public Methods

    public IQueryChangeNotification Create()
    {
        // Create notification by dependency injection
        return Provider.GetService<IQueryChangeNotification>();
    }

    #endregion
}
