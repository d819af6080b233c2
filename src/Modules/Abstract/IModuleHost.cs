/*
 * Declares the host that modules attach to, with identity, environment, arguments, folder,
 * configuration and a service provider. Modules are added and the host initialized, then started,
 * waited on with an optional timeout, stopped or restarted. Its lifecycle states, listed in the
 * enum, are published through an observable.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Abstract
{
	public enum ModuleHostState
	{
		Initialized,
		Starting,
		Started,
		Stopping,
		Stopped
	}
	public interface IModuleHost
	{
		string Id { get; }
		string Name { get; }
		string EnvironmentName { get; }
		string[] Arguments { get; }
		string Instance { get; }
		string Folder { get; }
		IConfigurationRoot Configuration { get; }
		IServiceProvider Provider { get; }

		bool IsRunningInteractive { get; set; }

		void AddModule(IModule module);

		void Initialize();

		IObservable<ModuleHostState> StateObservable { get; }

		Task StartAsync();
		Task<bool> WaitAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default(CancellationToken));
		Task StopAsync();
		Task RestartAsync();
	}
}
