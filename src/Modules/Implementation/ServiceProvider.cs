/*
 * Holds one process-wide service provider in a static field; GetProvider returns null until
 * Initialize has run.
 */
using System;

namespace Platform.Modules.Implementation
{
    public class ServiceProvider
    {
        private static IServiceProvider _Provider;
        /// <summary>
        /// Each call replaces the stored provider for every caller.
        /// </summary>
        public static void Initialize(IServiceProvider provider)
        {
            _Provider = provider;
        }
        public static IServiceProvider GetProvider()
        {
            return _Provider;
        }
    }
}
