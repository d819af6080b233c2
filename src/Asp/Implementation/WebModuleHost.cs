using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.Modules.Abstract;
using Platform.Modules.Implementation;
using Platform.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Asp.Implementation
{
    /// <summary>
    /// Module host that builds and runs an ASP.NET Core web host inside the module lifecycle.
    /// </summary>
    public class WebModuleHost : ModuleHost
    {
        public IWebHost WebHost { get; private set; }

        public WebModuleHost(string name, params string[] args) : base(name, args) { }
        Func<IConfiguration, WebHostBuilder> _WebHostBuilder;

        public void AddWebHost(WebHostBuilder builder)
        {
            // The same builder instance is returned whatever configuration is passed in.
            _WebHostBuilder = configuration => builder;           
        }


        public void AddWebHost(Func<IConfiguration,WebHostBuilder> callback)
        {
            _WebHostBuilder = callback;
        }

        /// <summary>
        /// Configuration has to be built before the web host, because the callback receives it.
        /// </summary>
        public override void Initialize()
        {
            var configurationBuilder=new ConfigurationBuilder();
            BuildConfiguration(configurationBuilder);
            Configuration=configurationBuilder.Build();
            Instance=Configuration["InstanceName"]??System.Environment.MachineName;
            var webHostBuilder = _WebHostBuilder?.Invoke(Configuration);
            webHostBuilder?.ConfigureServices(s=> {
                BuildServices(s);
            });
            // Throws if no web host builder was set, since webHostBuilder is then null.
            WebHost=webHostBuilder.Build();
            Provider=WebHost.Services;
            LoggingProvider.Initialize(Provider);
            // The service provider is published globally only after logging has been initialised
            // from it.
            ServiceLocator.Provider= Provider;

            StateSubject.OnNext(ModuleHostState.Initialized);
        }

        public override async Task StartAsync()
        {
            await base.StartAsync();
            // The web host runs in the background, so StartAsync returns without waiting for it to
            // stop.
            await WebHost.StartAsync();
        }

        /// <summary>
        /// A disposed web host cannot start again, so a restart restarts the modules and tasks
        /// while the web host and its container keep running.
        /// </summary>
        public override async Task RestartAsync()
        {
            await base.StopAsync();
            await base.StartAsync();
        }

        public override async Task StopAsync()
        {
            // Requires StartAsync to have run first.
            // The web host shuts down first, then the base host; the web host is disposed last,
            // because the base host still uses its services.
            await WebHost.StopAsync();
            await base.StopAsync();
            WebHost.Dispose();
        }
    }
}
