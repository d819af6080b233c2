using System;

namespace Platform.Schedules
{
	///<summary>
	/// Represents a time span
	///</summary>
	public class TimePeriod : ITimePeriod
	{
		/// <summary>
		/// The start of the time span
		/// </summary>
		public DateTimeOffset StartDate { get; set; }
		/// <summary>
		/// The end of the time span
		/// </summary>
		public DateTimeOffset UntilDate { get; set; }
	}
}
