using System;

namespace Platform.Delays
{
	/// <summary>
	/// Settings of the exponential backoff delay algorithm
	/// </summary>
	public class ExponentialBackoffDelaySettings
	{
		/// <summary>
		/// The smallest slot count, 1 when null
		/// </summary>
		public int? MinimumSlot { get; set; }
		/// <summary>
		/// The largest slot count, 8 when null
		/// </summary>
		public int? MaximumSlot { get; set; }
		/// <summary>
		/// The duration of one slot, 1 second when null
		/// </summary>
		public TimeSpan? SlotDuration { get; set; }
		/// <summary>
		/// The smallest delay, none when null
		/// </summary>
		public TimeSpan? MinimumDelay { get; set; }
		/// <summary>
		/// The largest delay, none when null
		/// </summary>
		public TimeSpan? MaximumDelay { get; set; }

		/// <summary>
		/// Constructs the default settings
		/// </summary>
		public ExponentialBackoffDelaySettings()
		{
		}

		/// <summary>
		/// The duration of one slot
		/// </summary>
		public TimeSpan GetSlotDuration() => SlotDuration ?? TimeSpan.FromSeconds( 1 );
		/// <summary>
		/// The smallest delay
		/// </summary>
		public TimeSpan? GetMinimumDelay() => MinimumDelay;
		/// <summary>
		/// The largest delay
		/// </summary>
		public TimeSpan? GetMaximumDelay() => MaximumDelay;
	}
}
