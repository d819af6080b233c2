namespace Platform.Services
{
	///<summary>
	/// Generates random numbers
	///</summary>
	public interface IRandomService
	{
		/// <summary>
		/// A non-negative random integer
		/// </summary>
		int Next();
		/// <summary>
		/// A non-negative random integer less than max
		/// </summary>
		int Next( int max );
		/// <summary>
		/// A random integer from min up to, not including, max
		/// </summary>
		int Next( int min, int max );
		/// <summary>
		/// A random number from 0.0 up to, not including, 1.0
		/// </summary>
		double NextDouble();
	}
}
