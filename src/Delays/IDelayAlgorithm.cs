using System;

namespace Platform.Delays
{
	/// <summary>
	/// Computes the delays between successive attempts
	/// </summary>
	public interface IDelayAlgorithm
	{
		/// <summary>
		/// The delay before the next attempt
		/// </summary>
		TimeSpan GetDelay();
		/// <summary>
		/// Starts a new series of attempts
		/// </summary>
		void Start();
	}
}
