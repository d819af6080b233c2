using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace Platform.Services
{
	///<summary>
	/// Creates instances of the specified service type and throws on initialization if no service can be created the requested type
	///</summary>
	/// <typeparam name="T">The service type to create</typeparam>
	public class ServiceFactory<T> : IServiceFactory<T>
	{
		private readonly IServiceProvider Provider;

		///<summary>
		/// Constructs the service manager
		///</summary>
		public ServiceFactory( IServiceProvider provider )
		{
			Provider = provider;
		}

		/// <inheritdoc />
		public IEnumerable<T> GetServices() => Provider.GetServices<T>();

		/// <inheritdoc />
		public T GetService() => Provider.GetService<T>();
	}
}
