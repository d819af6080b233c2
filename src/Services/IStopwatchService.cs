using System;

namespace Platform.Services
{
	/// <summary>
	/// Measures the time since the service was created
	/// </summary>
	public interface IStopwatchService
	{
		/// <summary>
		/// The time elapsed since the service was created
		/// </summary>
		TimeSpan Elapsed { get; }
	}
}
