/*
 * Hosts a set of modules in one process: callers add modules, call Initialize before StartAsync,
 * and later call WaitAsync, StopAsync or RestartAsync. Initialize layers the configuration, lets
 * each module register services, and publishes the built provider to LoggingProvider and
 * ServiceLocator. StartAsync starts modules in add order, then runs every resolved IModuleTask not
 * marked NoStart under one cancellation source, which StopAsync cancels before stopping the
 * modules. State changes go out through StateObservable, and an optional named single-instance
 * lock is held from start to stop.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Memory;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Platform.Modules.Abstract;
using System.Reflection;
using Platform.Logging;
using Platform.Extensions;
using Platform.Sql.ChangeMonitor;

namespace Platform.Modules.Implementation
{
    public class ModuleHost : IModuleHost, IInteractiveSettingsService
    {
        /// <summary>
        /// Created on each start and cancelled, disposed and nulled on each stop, so every run gets
        /// a fresh token.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource;
        /// <summary>
        /// Combined task of the current run's module tasks, awaited by WaitAsync and StopAsync.
        /// </summary>
        private Task Task;

        protected readonly List<IModule> _Modules = new List<IModule>();
        /// <summary>
        /// A plain Subject: subscribers see only the states pushed after they subscribe, so one
        /// that subscribes after Initialize misses Initialized.
        /// </summary>
        protected readonly Subject<ModuleHostState> StateSubject = new Subject<ModuleHostState>();

        protected readonly ModuleSingleInstance SingleInstance = new ModuleSingleInstance();

        /// <summary>
        /// The lowest configuration layer, so any later source with the same key overrides these
        /// values.
        /// </summary>
        public Dictionary<string, string> DefaultSettings { get; } = new Dictionary<string, string>
        {
            { "Logging:IncludeScopes", "false" },
            { "Logging:LogLevel:Default", "Information" },
            { "Logging:Path", @"c:\logging" },
            { "Logging:Http:IsEnabled", "false" },
            { "Logging:Database:IsEnabled", "false" },
            { "Logging:Database:RetentionInDays", "0" },
            { "Logging:Debug:IsEnabled", "true" },
            { "Logging:Console:IsEnabled", "true" },
            { "Logging:Interactive:IsEnabled", "false" },
            { "Logging:File:IsEnabled", "true" },
        };

		public ModuleHost(string name, params string[] args)
        {
            Id = Guid.NewGuid().ToString().Replace("-", "").ToUpper();
            Folder = Directory.GetCurrentDirectory();
            Name = name;
            Arguments = args;

            // Name is made file-safe with '_' for the log folder and file name.
            DefaultSettings["Logging:File:Path"] = Path.Combine(@"c:\logging\", name.MakeValidFilePath('_'));
            DefaultSettings["Logging:File:Filename"] = name.MakeValidFileName('_');
            // May be null, which makes the environment file name Name..json; that file is
            // optional, so nothing fails if it is absent.
            EnvironmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        }

        public string Id { get; }

        public string Name { get; }
        public string EnvironmentName { get; }

        public string[] Arguments { get; }

        public string Folder { get; set; }
        public string Instance { get; protected set; }

        public IConfigurationRoot Configuration { get; protected set; }
        public IServiceProvider Provider { get; protected set; }

        public bool IsRunningInteractive { get; set; }

        public IObservable<ModuleHostState> StateObservable => StateSubject.AsObservable();

        IConfigurationProvider IInteractiveSettingsService.GetProvider()
		{
			// Takes the final in-memory provider, the empty one added last in BuildConfiguration;
			// a custom callback that adds another in-memory source would take its place. Read from
			// Configuration, so the web hosts, which build their own, get theirs too.
			return Configuration?.Providers?.OfType<MemoryConfigurationProvider>().Last();
		}

        public Action<IConfigurationBuilder> BuildConfigurationCallback { get; set; }
        /// <summary>
        /// Later sources win for equal keys, in this order: defaults, Name.json, the environment
        /// file, database, environment variables, command line, then the empty in-memory source.
        /// Both JSON files are optional and reload on change, and the callback runs last, so any
        /// sources it adds rank above all of these.
        /// </summary>
        protected virtual void BuildConfiguration(IConfigurationBuilder builder)
        {
            // Arguments starting with '-' or '/' are dropped, so only key=value forms such as
            // Logging:LogLevel:Default=Debug reach the command-line source.
            builder
                .SetBasePath(Folder)
                .AddInMemoryCollection(DefaultSettings)
                .AddJsonFile((Name + ".json").MakeValidFilePath('_'), true, true)
                .AddJsonFile($"{Name}.{EnvironmentName}.json", true, true)
                .AddDatabaseConfiguration()
                .AddEnvironmentVariables()
                .AddCommandLine(Arguments.Where(a => !a.StartsWith("-") && !a.StartsWith("/")).ToArray())
                .AddInMemoryCollection()
                ;

            BuildConfigurationCallback?.Invoke(builder);
        }

        public Action<IServiceCollection> BuildServicesCallback { get; set; }
        /// <summary>
        /// Runs after Configuration is set but before any provider exists, so modules can read
        /// their sections in Initialize; the callback runs after the modules, so its registrations
        /// are added last.
        /// </summary>
        protected virtual void BuildServices(IServiceCollection builder)
        {
            builder.AddOptions();

            // AddLogging calls BuildLogging right away, and BuildLogging reads Configuration, so
            // Initialize must set Configuration before BuildServices runs.
            builder.AddLogging(BuildLogging);

            builder.AddSingleton<IModuleHost>(this);
            builder.AddSingleton<IInteractiveSettingsService>(this);
            builder.AddSingleton<IConfiguration>(Configuration);
            // The database configuration provider takes the notification factory from
            // ServiceLocator.Provider to reload.
            builder.AddQueryChangeNotifications();

            foreach (var module in _Modules)
            {
                module.Initialize(this, builder);
            }

            BuildServicesCallback?.Invoke(builder);
        }

        public Action<ILoggingBuilder> BuildLoggingCallback { get; set; }
        protected virtual void BuildLogging(ILoggingBuilder builder)
        {
            // Filter levels come from this section; for example, Logging:LogLevel:Default is
            // Information unless a later source overrides it. Each platform logger is handed the
            // same section.
            var section = Configuration.GetSection("Logging");

            builder.AddConfiguration(section);

            builder.AddPlatformConsoleLogger(section);
            builder.AddPlatformFileLogger(section);
            builder.AddPlatformDatabaseLogger(section);
            builder.AddPlatformHttpLogger(section);
            builder.AddPlatformInteractiveLogger(section);

            builder.AddDebug();

            BuildLoggingCallback?.Invoke(builder);
        }

        /// <summary>
        /// Configuration is built first because BuildServices and BuildLogging read it, and
        /// InstanceName falls back to the machine name. Calling Initialize again rebuilds the
        /// configuration and provider, but LoggingProvider keeps its first provider.
        /// </summary>
        public virtual void Initialize()
        {
            var builder = new ConfigurationBuilder();
            BuildConfiguration(builder);
            Configuration = builder.Build();

            Instance = Configuration["InstanceName"] ?? Environment.MachineName;

            var services = new ServiceCollection();
            BuildServices(services);

            Provider = services.BuildServiceProvider();
            LoggingProvider.Initialize(Provider);

            ServiceLocator.Provider = Provider;

            StateSubject.OnNext(ModuleHostState.Initialized);
        }

        public void AddModule(IModule module)
        {
            _Modules.Add(module);
        }

        public IModule GetModule(string name)
        {
            return _Modules.FirstOrDefault(m => m.Name == name);
        }

        /// <summary>
        /// Stops fully, which releases the single-instance lock, then starts again with a new token
        /// on the same provider.
        /// </summary>
        public virtual async Task RestartAsync()
        {
            await StopAsync();
            await StartAsync();
        }

        /// <summary>
        /// Needs Initialize first, since it reads ServiceLocator.Provider, Configuration and
        /// Provider. Modules start one at a time, and tasks start only after all modules have
        /// started.
        /// </summary>
        public virtual async Task StartAsync()
        {
            var logger = ServiceLocator.Provider.GetService<ILogger<ModuleHost>>();
            var interactive = IsRunningInteractive ? "INTERACTIVE" : "SERVICE";

            logger.Critical($"STARTING {interactive} {Name}");

            try
            {
                CancellationTokenSource = new CancellationTokenSource();

                // The lock is taken only when SingleInstance parses as true in any letter case; a
                // missing or unparsable value skips it.
                if (bool.TryParse(Configuration["SingleInstance"], out var isSingleInstance) && isSingleInstance)
                {
                    logger.Information("Waiting max 5s to force single intance");
                    await SingleInstance.StartAsync(Name, TimeSpan.FromSeconds(5), CancellationToken.None);
                }

                StateSubject.OnNext(ModuleHostState.Starting);

                foreach (var module in _Modules)
                {
                    await module.StartAsync();
                }

                // A task runs unless its attribute sets NoStart to true. All RunAsync calls start
                // here and run concurrently, and StartAsync returns without waiting for them.
                var tasks = Provider.GetServices<IModuleTask>()
                    .Where(t => t.GetType().GetCustomAttribute<ModuleTaskRegistrationAttribute>()?.NoStart != true)
                    .ToList();

                Task = Task.WhenAll(tasks.Select(t => t.RunAsync(CancellationTokenSource.Token)));

                StateSubject.OnNext(ModuleHostState.Started);
                logger.Information($"STARTED {interactive} {Name}");
            }
            catch (ModuleExitException)
            {
                // Passes this exception type on without the error log that any other failure gets.
                throw;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to start module host");

                throw;
            }
        }

        /// <summary>
        /// Returns false when the delay ends first, by timeout or a cancelled token, and the tasks
        /// keep running; WhenAny treats a cancelled delay as finished, so nothing is thrown.
        /// Otherwise it awaits Task, so a task failure is rethrown, and it returns true.
        /// </summary>
        public virtual async Task<bool> WaitAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            var tasks = new Task[] { Task, Task.Delay(timeout ?? Timeout.InfiniteTimeSpan, cancellationToken) };
            if (await Task.WhenAny(tasks) != Task)
            {
                return false;
            }

            await Task;
            return true;
        }

        /// <summary>
        /// Exceptions from the tasks, cancellation included, are only logged as warnings so that
        /// the modules still stop, in add order. The lock release sits in its own try after the
        /// rest, so it is not reached when stopping the modules throws.
        /// </summary>
        public virtual async Task StopAsync()
        {
            var logger = ServiceLocator.Provider.GetService<ILogger<ModuleHost>>();
            var interactive = IsRunningInteractive ? "INTERACTIVE" : "SERVICE";

            logger.Critical($"STOPPING {interactive} {Name}");

            try
            {
                StateSubject.OnNext(ModuleHostState.Stopping);

                CancellationTokenSource.Cancel();
                try
                {
                    await Task;

                }
                catch (Exception e)
                {
                    logger.Warning(e, "Failed to stop module tasks");
                }
                CancellationTokenSource.Dispose();
                CancellationTokenSource = null;

                foreach (var module in _Modules)
                {
                    await module.StopAsync();
                }

                StateSubject.OnNext(ModuleHostState.Stopped);
                logger.Information($"STOPPED {interactive} {Name}");
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to stop module host");
                throw;
            }

            try
            {
                await SingleInstance.StopAsync();
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to release single instance mutex");
                throw;
            }
        }
    }
}
