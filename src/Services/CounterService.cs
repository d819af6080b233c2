namespace Platform.Services
{
	/// <summary>
	/// A service that generates unique monotonically increasing numbers
	/// </summary>
	public class CounterService : ICounterService
	{
		private long _Counter;
		private object _Lock = new object(); // Do not make this readonly

		/// <inheritdoc />
		public long Value
		{
			get
			{
				long value;
				// The lock makes read and increment atomic, so concurrent callers never get the
				// same value.
				lock ( _Lock )
				{
					value = _Counter++;
				}
				return value;
			}
		}
	}
}
