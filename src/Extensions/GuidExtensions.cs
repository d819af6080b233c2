using System;

namespace Platform.Extensions
{
	/// <summary>
	/// 
	/// </summary>
	public static class GuidExtensions
	{
		/// <summary>
		/// The guid as 32 hex digits without separators
		/// </summary>
		public static string ToCompactString( this Guid source ) => source.ToString( "N" );
	}
}
