/*
 * Creates change notification objects by resolving IQueryChangeNotificationEF from the injected
 * service provider on every call. With the transient registration in
 * AddQueryChangeNotificationsEF, each Create returns a new instance; if nothing is registered, it
 * returns null.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Platform.EntityFramework.Abstract;

namespace Platform.EntityFramework.Implementation
{
    public class QueryChangeNotificationFactoryEF : IQueryChangeNotificationFactoryEF
    {
        private readonly IServiceProvider Provider;

        public QueryChangeNotificationFactoryEF(IServiceProvider provider)
        {
            Provider = provider;
        }

        public IQueryChangeNotificationEF Create()
        {
            return Provider.GetService<IQueryChangeNotificationEF>();
        }
    }
}
