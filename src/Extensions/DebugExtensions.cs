using System.Diagnostics;

namespace Platform.Extensions
{
	/// <summary>
	/// Writes to the debug listeners
	/// </summary>
	public static class DebugExtensions
	{
		/// <summary>
		/// Writes a formatted line to the debug listeners
		/// </summary>
		public static void WriteLine( string format, params object[] args )
		{
			Debug.WriteLine( format, args );
		}
	}
}
