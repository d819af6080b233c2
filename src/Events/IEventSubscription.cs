using System;

namespace Platform.Events
{
	/// <summary>
	/// A subscription to the events of one type
	/// </summary>
	public interface IEventSubscription<TEventArgs> : IDisposable
	 where TEventArgs : EventArgs
	{
		/// <summary>
		/// Raised for every event of the type
		/// </summary>
		event EventHandler<TEventArgs> Raised;
		/// <summary>
		/// Raises an event of the type
		/// </summary>
		void RaiseEvent( object sender, TEventArgs args );
	}
}
