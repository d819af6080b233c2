using System;

namespace Platform.Services
{
	///<summary>
	/// Gives the current time
	///</summary>
	public interface IClockService
	{
		/// <summary>
		/// The current local time
		/// </summary>
		DateTimeOffset Now { get; }
	}
}
