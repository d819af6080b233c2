using System;

namespace Platform.Services
{
	///<summary>
	/// An abstraction layer on top of <see cref="Random"/> to aid in automated testing
	///</summary>
	public class RandomService : IRandomService
	{
		/// <summary>
		/// All services share Random.Shared, which is safe to call from many threads at once.
		/// </summary>
		private static Random _Random = Random.Shared;

		/// <inheritdoc />
		public int Next() => _Random.Next();

		/// <inheritdoc />
		public int Next( int max ) => _Random.Next( max );

		/// <inheritdoc />
		public int Next( int min, int max ) => _Random.Next( min, max );

		/// <inheritdoc />
		public double NextDouble() => _Random.NextDouble();
	}
}
