using System;
using System.Timers;

namespace Platform.Services
{
	///<summary>
	/// A reactive timer
	///</summary>
	public interface ITimerService : IObservable<ElapsedEventArgs>, IDisposable
	{
		/// <summary>
		/// Starts raising ticks
		/// </summary>
		void Start();
		/// <summary>
		/// Stops raising ticks
		/// </summary>
		void Stop();
		/// <summary>
		/// Whether the timer ticks repeatedly or once
		/// </summary>
		bool AutoReset { get; set; }
		/// <summary>
		/// The time between ticks
		/// </summary>
		TimeSpan Interval { get; set; }
	}
}
