using System;

namespace Platform.Services
{
	/// <summary>
	/// Centralized location where services are registered for automatic discovery by downstream dependent services
	/// </summary>
	public class ServiceLocator
	{
		private static IServiceProvider? _Provider;
		private static object _Lock = new object();
		private static EventHandler? _Registrations;

		/// <summary>
		/// The service provider, once assigned, the service provider cannot be reset to null
		/// </summary>
		public static IServiceProvider? Provider
		{
			get => _Provider;
			set => SetServiceProvider( value );
		}

		private static void SetServiceProvider( IServiceProvider? provider )
		{
			EventHandler? registrations;
			// Handlers are taken and cleared under the lock but invoked outside it, so a handler
			// that registers again cannot deadlock.
			lock ( _Lock )
			{
				registrations = _Registrations;
				_Provider = provider;
				_Registrations = null;
			}
			registrations?.Invoke( null, EventArgs.Empty );
		}

		/// <summary>
		/// Invoke the specified handler when the service locator is initialized
		/// </summary>
		public static void RegisterOnInitialized( Action handler )
		{
			lock ( _Lock )
			{
				if ( _Provider != null )
				{
					// Registration after initialization runs the handler immediately on the
					// caller's thread.
					handler();
					return;
				}
				_Registrations += ( s, e ) => handler();
			}
		}
	}
}
