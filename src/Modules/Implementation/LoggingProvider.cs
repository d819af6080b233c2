/*
 * Keeps one process-wide service provider so that code outside dependency injection can create
 * loggers. The first Initialize call that finds no provider sets it, and later calls change
 * nothing.
 */
using System;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Platform.Modules.Implementation
{
    public class LoggingProvider
    {
        /// <summary>
        /// Null until an Initialize overload runs, and until then every Create returns null.
        /// </summary>
        static IServiceProvider _Provider;

        public static void Initialize(IServiceProvider provider)
        {
            if (_Provider == null)
            {
                _Provider = provider;
            }
        }

        /// <summary>
        /// Builds a bare provider with only logging registered when no provider has been set.
        /// </summary>
        public static void Initialize()
        {
            if (_Provider == null)
            {
                _Provider = new ServiceCollection()
                    .AddLogging()
                    .BuildServiceProvider();
            }
        }

        public static ILogger<T> Create<T>()
        {
            return _Provider?.GetService<ILogger<T>>();
        }

        public static ILogger Create(string name)
        {
            return _Provider?.GetService<ILoggerFactory>().CreateLogger(name);
        }

        public static ILogger Create(Type type)
        {
            return _Provider?.GetService<ILoggerFactory>().CreateLogger(type);
        }
    }
}
