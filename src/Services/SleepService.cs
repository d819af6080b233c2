using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services
{
	///<summary>
	/// An abstraction layer on top of <see cref="Thread.Sleep( int )"/> and <see cref="Task.Delay(TimeSpan, CancellationToken)"/> to aid in automated testing
	///</summary>
	public class SleepService : ISleepService
	{
		/// <inheritdoc />
		public void Sleep( TimeSpan duration )
		{
			// Blocks the calling thread; use SleepAsync on async paths.
			Thread.Sleep( duration );
		}

		/// <inheritdoc />
		public Task SleepAsync( TimeSpan duration, CancellationToken cancellationToken = default )
		{
			// Cancellation faults the returned task with a cancellation exception rather than
			// returning early.
			return Task.Delay( duration, cancellationToken );
		}
	}
}
