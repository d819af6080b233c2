/*
 * Routes events through one static event shared by every instance with the same TEventArgs, so
 * RaiseEvent on any instance reaches handlers added through all instances. Each instance also
 * records its own handlers so that Dispose can detach them from the shared event.
 */
using System;

namespace Platform.Events
{
	/// <summary>
	/// 
	/// </summary>
	/// <typeparam name="TEventArgs"></typeparam>
	public class EventSubscription<TEventArgs>	: IEventSubscription<TEventArgs>, IDisposable
	 where TEventArgs				: EventArgs
	{
		/// <summary>
		/// Static per closed generic type, so EventSubscription&lt;A&gt; and
		/// EventSubscription&lt;B&gt; keep separate handler lists.
		/// </summary>
		private static event EventHandler<TEventArgs> _GlobalEvents;
				 event EventHandler<TEventArgs> _InstanceEvents;
		#region IDisposable Support
		private bool disposedValue = false; // To detect redundant calls

		/// <summary>
		/// 
		/// </summary>
		public void Dispose()
		{
			Dispose( true );
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose( bool disposing )
		{
			if ( !disposedValue )
			{
				if ( disposing )
				{
					// Remove subscription
					if ( _InstanceEvents != null ) foreach ( EventHandler<TEventArgs> handler in _InstanceEvents.GetInvocationList() ) _GlobalEvents -= handler;
				}

				disposedValue = true;
			}
		}
		#endregion

		/// <summary>
		/// 
		/// </summary>
		public event EventHandler<TEventArgs> Raised
		{
			add 
			{ 
				// Adding to both keeps the instance list a record of what this instance put into
				// the shared event, which Dispose relies on.
				_GlobalEvents  += value; 
				_InstanceEvents += value; 
			}
			remove 
			{ 
				_GlobalEvents  -= value; 
				_InstanceEvents -= value; 
			}
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		public void RaiseEvent( object sender, TEventArgs args )
		{
			_GlobalEvents?.Invoke( sender, args );
		}
	}
}
