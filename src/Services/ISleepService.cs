using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services
{
	///<summary>
	/// Waits for a duration
	///</summary>
	public interface ISleepService
	{
		/// <summary>
		/// Blocks the calling thread for the duration
		/// </summary>
		void Sleep( TimeSpan duration );
		/// <summary>
		/// Completes after the duration
		/// </summary>
		Task SleepAsync( TimeSpan duration, CancellationToken cancellationToken = default );
	}
}
