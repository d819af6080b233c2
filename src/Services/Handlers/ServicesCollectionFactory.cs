/*
 * Implements the collection factory by asking the injected service provider for every registered
 * service of type T.
 */
using Platform.Services;
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Services.Handlers
{
    public class ServicesCollectionFactory<T>:IServicesCollectionFactory<T>
    {
        private readonly IServiceProvider Provider;

        public ServicesCollectionFactory(IServiceProvider provider)
        {
            Provider=provider;
        }

        public IEnumerable<T> GetServices()
        {
            // The provider is asked again on each call, so no result is cached here.
            return Provider.GetServices<T>();
        }
    }
}
