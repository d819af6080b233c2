using System;

namespace Platform.Services
{
	///<summary>
	/// An abstraction layer on top of <see cref="Random"/> to aid in automated testing
	///</summary>
	public class RandomService : IRandomService
	{
		/// <summary>
		/// One static instance is shared by all services; Random is not thread safe, so concurrent
		/// calls can corrupt its state.
		/// </summary>
		private static Random _Random = new Random();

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
