/*
 * Declares a service that hands out a configuration provider.
 */
using Microsoft.Extensions.Configuration;

namespace Platform.Modules.Abstract
{
	public interface IInteractiveSettingsService
	{
		IConfigurationProvider GetProvider();
	}
}
