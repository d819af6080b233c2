/*
 * Runs a module on an ASP.NET Core web host built from a caller-supplied WebHostBuilder.
 * AddWebHost stores a builder factory, and Initialize builds the configuration, lets that factory
 * create the builder, adds the module's services and TStartup, then shares the host's service
 * provider with logging, module services and the service locator. Start and stop drive the base
 * module and the web server together.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.Modules.Abstract;
using Platform.Modules.Implementation;
using Platform.Services;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using System.Threading;

namespace Platform.Asp.Implementation
{
    public class WebModuleHost<TStartup> : ModuleHost where TStartup : class
    {
        
        public WebModuleHost(string name, params string[] args)
            : base(name, args) { }

        public IWebHost WebHost { get; private set; }

        public void AddWebHost(WebHostBuilder builder)
        {
            // The fixed builder is wrapped so both overloads fill one factory field, and a later
            // call replaces an earlier one.
            _WebHostBuilder = c => builder;
        }

        public void AddWebHost(Func<IConfiguration, WebHostBuilder> callback)
        {
            _WebHostBuilder = callback;
        }

        public override void Initialize()
        {
            var configurationBuilder = new ConfigurationBuilder();

            BuildConfiguration(configurationBuilder);

            Configuration = configurationBuilder.Build();

            Instance = Configuration["InstanceName"] ?? Environment.MachineName;

            // AddWebHost must be called before Initialize, because the builder comes from its
            // factory and gets the configuration just loaded.
            var webHostBuilder = _WebHostBuilder?.Invoke(Configuration);

            webHostBuilder?.ConfigureServices(s => BuildServices(s));

            webHostBuilder?.UseStartup<TStartup>();

            WebHost = webHostBuilder.Build();

            Provider = WebHost.Services;

            LoggingProvider.Initialize(Provider);

            Platform.Modules.Implementation.ServiceProvider.Initialize(Provider);

            ServiceLocator.Provider = Provider;

            // Initialized is reported only after every provider above has been set.
            StateSubject.OnNext(ModuleHostState.Initialized);
        }

        public override async Task StartAsync()
        {
            await base.StartAsync();

            await WebHost.StartAsync();
        }

        public override async Task RestartAsync()
        {
            // Only the base module is stopped and started here, so the web server keeps running.
            await base.StopAsync();
            await base.StartAsync();
        }

        public override async Task StopAsync()
        {
            // The web server is stopped before the base module stops, and disposed only after it,
            // because the base module still uses its services.
            await WebHost.StopAsync();
            await base.StopAsync();
            WebHost.Dispose();
        }

        private Func<IConfiguration, WebHostBuilder> _WebHostBuilder;
    }
}
