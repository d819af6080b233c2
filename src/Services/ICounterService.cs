namespace Platform.Services
{
	/// <summary>
	/// Generates unique monotonically increasing numbers
	/// </summary>
	public interface ICounterService
	{
		/// <summary>
		/// The next number
		/// </summary>
		long Value { get; }
	}
}
