/*
 * Console key polling plus reflection-based service registration for modules. The
 * AddAllTypesFromAssembly overloads scan an assembly for concrete classes that implement an
 * interface and hand each one to AddRegistration, which picks the lifetime and service keys from
 * ModuleTaskRegistrationAttribute when it is present. AddAllModuleTasks applies this to
 * IModuleTask, the type ModuleHost resolves and runs.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Modules.Abstract;
using Platform.Services;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Implementation
{
    public static class ModuleExtensions
    {
        /// <summary>
        /// Polls every 100 ms instead of blocking and returns the key without echo, or null once
        /// the timeout passes; a null timeout waits indefinitely. Cancelling the token throws
        /// OperationCanceledException from either the check or the delay.
        /// </summary>
        public static async Task<ConsoleKeyInfo?> ReadKeyAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            using (var timer = new CancellationTokenSource(timeout ?? Timeout.InfiniteTimeSpan))
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (System.Console.KeyAvailable)
                        return System.Console.ReadKey(true);

                    // Checked after the key, so a key that is already waiting is returned even if
                    // the timeout has passed.
                    if (timer.IsCancellationRequested) break;

                    await Task.Delay(100, cancellationToken);
                }
            }

            return null;
        }
        /// <summary>
        /// Scans for TSourceKey but registers each match under TFinalKey; the assembly defaults to
        /// the one that declares TSourceKey.
        /// </summary>
        public static IServiceCollection AddAllTypesFromAssembly<TSourceKey, TFinalKey>(this IServiceCollection collection, Assembly assembly = null, ILogger logger = null)
        {
            assembly = assembly ?? typeof(TSourceKey).Assembly;

            // GetInterfaces also lists inherited interfaces, so indirect implementers match too;
            // GetTypes throws ReflectionTypeLoadException if any type fails to load.
            var types = assembly.GetTypes()
                .Where(t => !t.IsAbstract && t.IsClass && t.GetInterfaces().Contains(typeof(TSourceKey)));

            foreach (var type in types)
            {
                collection.AddRegistration(typeof(TFinalKey), type);
            }

            return collection;
        }
        /// <summary>
        /// Several matches add several registrations under TKey: resolving TKey alone gives the
        /// last one, while GetServices gives all of them, as ModuleHost does for IModuleTask.
        /// </summary>
        public static IServiceCollection AddAllTypesFromAssembly<TKey>(this IServiceCollection collection, Assembly assembly = null, ILogger logger = null)
        {
            assembly = assembly ?? typeof(TKey).Assembly;

            logger?.Trace($"Dependency Injection for {typeof(TKey).Name} in {assembly.FullName}");

            var types = assembly.GetTypes()
                .Where(t => !t.IsAbstract && t.IsClass && t.GetInterfaces().Contains(typeof(TKey)));

            foreach (var type in types)
            {
                collection.AddRegistration(typeof(TKey), type, logger);
            }

            return collection;
        }

        public static IServiceCollection AddSubjectService<TArg>(this IServiceCollection collection)
        {
            collection.AddSingleton<ISubjectService<TArg>, SubjectService<TArg>>();

            return collection;
        }
        public static IServiceCollection AddAllModuleTasks(this IServiceCollection collection, Assembly assembly = null, ILogger logger = null)
        {
            // GetCallingAssembly is the assembly of the code that called this method, so a module
            // that calls it scans its own assembly.
            assembly = assembly ?? Assembly.GetCallingAssembly();

            logger?.Trace($"Dependency Injection for IModuleTask in {assembly.FullName}");

            return collection.AddAllTypesFromAssembly<IModuleTask>(assembly, logger);
        }

        /// <summary>
        /// Without the attribute, the class is registered directly as a singleton under key; the
        /// attribute lookup includes attributes inherited from base classes.
        /// </summary>
        private static IServiceCollection AddRegistration(this IServiceCollection collection, Type key, Type implementation, ILogger logger = null)
        {
            var attribute = implementation.GetCustomAttribute<ModuleTaskRegistrationAttribute>(true);

            if (attribute == null)
            {
                collection.AddSingleton(key, implementation);
                logger?.Trace($"Dependency Injection Register Singleton {key?.Name} with {implementation?.Name}");

                return collection;
            }

            // With the attribute, the implementation is registered under itself or under
            // attribute.Type, and key is mapped by a factory to that registration with the same
            // lifetime, so both resolve to the one instance that lifetime allows. A Scope outside
            // these three cases registers nothing.
            switch (attribute.Scope)
            {
                case DependencyInjectionRegistrationScope.Singleton:
                    if (attribute.Type == null)
                    {
                        collection.AddSingleton(implementation);
                        // For example, a singleton class resolved both as itself and as key yields
                        // the same object, since the factory defers to the class registration.
                        collection.AddSingleton(key, p => p.GetService(implementation));
                        logger?.Trace($"Dependency Injection Register Singleton {implementation?.Name}");
                        logger?.Trace($"Dependency Injection Register Singleton {key?.Name} with {implementation?.Name}");
                    }
                    else
                    {
                        collection.AddSingleton(attribute.Type, implementation);
                        collection.AddSingleton(key, p => p.GetService(attribute.Type));
                        logger?.Trace($"Dependency Injection Register Singleton {attribute.Type?.Name} with {implementation?.Name}");
                        logger?.Trace($"Dependency Injection Register Singleton {key.Name} with {attribute.Type?.Name}");
                    }
                    break;
                case DependencyInjectionRegistrationScope.Scoped:
                    if (attribute.Type == null)
                    {
                        collection.AddScoped(implementation);
                        // The factory resolves within the same scope, so key and implementation
                        // share one instance per scope.
                        collection.AddScoped(key, p => p.GetService(implementation));
                        logger?.Trace($"Dependency Injection Register Scoped {implementation?.Name}");
                        logger?.Trace($"Dependency Injection Register Scoped {key?.Name} with {implementation?.Name}");
                    }
                    else
                    {
                        collection.AddScoped(attribute.Type, implementation);
                        collection.AddScoped(key, p => p.GetService(attribute.Type));
                        logger?.Trace($"Dependency Injection Register Scoped {attribute.Type?.Name} with {implementation?.Name}");
                        logger?.Trace($"Dependency Injection Register Scoped {key.Name} with {attribute.Type?.Name}");
                    }
                    break;
                case DependencyInjectionRegistrationScope.Transient:
                    if (attribute.Type == null)
                    {
                        collection.AddTransient(implementation);
                        // Each resolution of key creates a new instance through the implementation
                        // registration.
                        collection.AddTransient(key, p => p.GetService(implementation));
                        logger?.Trace($"Dependency Injection Register Transient {implementation?.Name}");
                        logger?.Trace($"Dependency Injection Register Transient {key?.Name} with {implementation?.Name}");
                    }
                    else
                    {
                        collection.AddTransient(attribute.Type, implementation);
                        collection.AddTransient(key, p => p.GetService(attribute.Type));
                        logger?.Trace($"Dependency Injection Register Transient {attribute.Type?.Name} with {implementation?.Name}");
                        logger?.Trace($"Dependency Injection Register Transient {key.Name} with {attribute.Type?.Name}");
                    }
                    break;
            }

            return collection;
        }
    }
}
