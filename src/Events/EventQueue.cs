using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Threading;

namespace Platform.Events
{
	/// <summary>
	/// 
	/// </summary>
	/// <typeparam name="TEventArgs"></typeparam>
	public class EventQueue<TEventArgs> : IDisposable
	 where TEventArgs : EventArgs
	{
		private IEventSubscription<TEventArgs>			_Subscriber;
		private BlockingCollection<TEventArgs>					_Collection;
		private ConcurrentQueue<TEventArgs> _Queue;
		/// <summary>
		/// 
		/// </summary>
		/// <param name="subscriber"></param>
		/// <param name="size"></param>
		public EventQueue( IEventSubscription<TEventArgs> subscriber, int size = 2048 )
		{
			_Subscriber = subscriber;
			_Subscriber.Raised += OnEventRaised;

			_Queue = new ConcurrentQueue<TEventArgs>();
			// The bounded collection stores into _Queue, giving first-in first-out order with at
			// most size items.
			_Collection = new BlockingCollection<TEventArgs>( _Queue, size );
		}
		#region IDisposable Support
		private bool disposedValue = false; // To detect redundant calls

		/// <summary>
		/// 
		/// </summary>
		public void Dispose()
		{
			Dispose( true );
		}

		protected virtual void Dispose( bool disposing )
		{
			if ( !disposedValue )
			{
				if ( disposing )
				{
					// The subscriber is disposed first so no new events arrive while adding is
					// completed.
					_Subscriber.Dispose();
					_Subscriber = null;
					_Collection.CompleteAdding();
					_Collection.Dispose();
					_Collection = null;
				}

				disposedValue = true;
			}
		}
		#endregion
		/// <summary>
		/// OnEventRaised is called when subscribed event is raised
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnEventRaised( object sender, TEventArgs e )
		{
			try
			{
				// Waits up to 5 seconds for space when full; on timeout, or after disposal, the
				// event is dropped silently.
				_Collection.TryAdd( e, 5000 );
			}
			catch ( Exception ) { }
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="args"></param>
		/// <param name="timeout"></param>
		/// <param name="token"></param>
		/// <returns></returns>
		public bool TryTake( out TEventArgs args, TimeSpan timeout, CancellationToken token )
		{
			// Timeout is in milliseconds as an int; cancellation throws
			// OperationCanceledException.
			return _Collection.TryTake( out args, (int) timeout.TotalMilliseconds, token );
		}
	}
}
