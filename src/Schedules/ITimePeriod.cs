using System;

namespace Platform.Schedules
{
	///<summary>
	/// Represents a time span
	///</summary>
	public interface ITimePeriod
	{
		/// <summary>
		/// The start of the time span
		/// </summary>
		DateTimeOffset StartDate { get; set; }
		/// <summary>
		/// The end of the time span
		/// </summary>
		DateTimeOffset UntilDate { get; set; }
	}
}
