using System;
using System.Diagnostics;


namespace Platform.Services
{
	/// <summary>
	/// A service that abstracts the <see cref="System.Diagnostics.Stopwatch"/> class and automatically starts so it can track execution times from when the service gets resolved
	/// </summary>
	public class StopwatchService : IStopwatchService
	{
		private Stopwatch _Stopwatch;

		/// <summary>
		/// Constructs a new instance of the stopwatch service and automatically starts it
		/// </summary>
		public StopwatchService()
		{
			// Timing starts at construction, so Elapsed measures time since the service was
			// created or resolved.
			_Stopwatch = Stopwatch.StartNew();
		}

		/// <inheritdoc />
		public TimeSpan Elapsed => _Stopwatch.Elapsed;
	}
}
