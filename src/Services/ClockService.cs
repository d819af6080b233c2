using System;

namespace Platform.Services
{
	///<summary>
	/// An abstraction layer on top of <see cref="DateTimeOffset"/> to aid in automated testing
	///</summary>
	public class ClockService : IClockService
	{
		/// <inheritdoc />
		public DateTimeOffset Now => DateTimeOffset.Now;
	}
}
