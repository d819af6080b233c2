/*
 * A named module contract: it registers services with its host, then starts and stops
 * asynchronously.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;

namespace Platform.Modules.Abstract
{
	public interface IModule
	{
		string Name { get; }

		void Initialize(IModuleHost host, IServiceCollection servicesBuilder);

		Task StartAsync();
		Task StopAsync();
	}
}
