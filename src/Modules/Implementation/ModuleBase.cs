/*
 * Base for modules: Initialize keeps the host, binds Configuration to the host configuration
 * section named by the module's Name, and registers the instance as an IModule singleton.
 * StartAsync and StopAsync do nothing unless overridden.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Modules.Abstract;
using System.Threading.Tasks;

namespace Platform.Modules.Implementation
{
    public abstract class ModuleBase : IModule
    {
        private IModuleHost _Host;
        protected ILogger _Logger;

        public IConfigurationSection Configuration { get; private set; }

        public abstract string Name { get; }

        /// <summary>
        /// Overrides that skip this base leave Configuration null and the module unregistered.
        /// </summary>
        public virtual void Initialize(IModuleHost host, IServiceCollection servicesBuilder)
        {
            _Host = host;
            Configuration = host.Configuration.GetSection(Name);

            servicesBuilder.AddSingleton<IModule>(this);
        }


        public virtual Task StartAsync()
        {
            return Task.CompletedTask;
        }

        public virtual Task StopAsync()
        {
            return Task.CompletedTask;
        }
    }
}
