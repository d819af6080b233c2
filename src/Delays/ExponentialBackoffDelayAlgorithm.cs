/*
 * Produces randomized exponential backoff delays. Each GetDelay call widens the slot range by one
 * up to a maximum, picks a random exponent from it, scales the slot duration by two to that power,
 * and clamps the result to the settings' delay bounds. Start resets the range.
 */
using Platform.Services;
using System;

namespace Platform.Delays
{
	/// <summary>
	/// 
	/// </summary>
	public class ExponentialBackoffDelayAlgorithm : IDelayAlgorithm
	{
		private readonly IRandomService Random;
		private readonly ExponentialBackoffDelaySettings Settings;
		private int CurrentSlot = 0;
		/// <summary>
		/// 
		/// </summary>
		/// <param name="random"></param>
		/// <param name="settings"></param>
		public ExponentialBackoffDelayAlgorithm( IRandomService random = null, ExponentialBackoffDelaySettings settings = null )
		{
			Random = random ?? new RandomService();
			Settings = settings ?? new ExponentialBackoffDelaySettings();
		}
		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public TimeSpan GetDelay()
		{
			int min = Settings.MinimumSlot ?? 1, max = Settings.MaximumSlot ?? 8;
			// With the default bounds 1 and 8, the first three calls set CurrentSlot to 1, 2 and
			// 3, and from the eighth call on it stays at 8.
			CurrentSlot = Math.Max(Math.Min( CurrentSlot + 1, max ), min );
			var slot = Random.Next( 0, CurrentSlot );
			// A slot of 3 with a one-second slot duration gives 2^3 × 1 = 8 seconds before
			// clamping.
			var delay = TimeSpan.FromSeconds( Math.Pow( 2, slot ) * Settings.GetSlotDuration().TotalSeconds);
			var minimumDelay = Settings.GetMinimumDelay();
			var maximumDelay = Settings.GetMaximumDelay();
			if ( minimumDelay != null && delay < minimumDelay ) delay = minimumDelay.Value;
			if ( maximumDelay != null && delay > maximumDelay ) delay = maximumDelay.Value;
			return delay;
		}

		public void Start()
		{
			CurrentSlot = 0;
		}
	}
}
