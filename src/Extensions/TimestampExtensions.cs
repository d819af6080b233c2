/*
 * Converts between eight-byte big-endian timestamps and decimal version numbers so they can be
 * ordered numerically.
 */
using System;
using System.Linq;

namespace Platform.Extensions
{
	/// <summary>
	/// 
	/// </summary>
	public static class TimestampExtensions
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException"></exception>
		public static decimal AsVersion( this byte[] source )
		{
			if ( source == null ) throw new ArgumentNullException( nameof( source ) );
			byte[] data = new byte[8];
			// Shorter arrays are zero-padded at the end and longer ones are cut to their first
			// eight bytes. After reversal on a little-endian machine the first byte is the most
			// significant, so seven zeros followed by 1 give 1.
			Array.Copy(source, data, Math.Min(source.Length, 8));
			return new decimal( BitConverter.ToUInt64( data.Reverse().ToArray(), 0) );
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="version"></param>
		/// <returns></returns>
		public static byte[] AsTimestamp( this decimal version )
		{
			// The cast drops any fraction. The reversal restores the big-endian order that
			// AsVersion reads.
			var b = BitConverter.GetBytes( (ulong) version );
			Array.Reverse( b );
			return b;
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="b1"></param>
		/// <param name="b2"></param>
		/// <returns></returns>
		public static int Compare(this byte[] b1, byte[] b2)
		{
			var v1 = b1.AsVersion();
			var v2 = b2.AsVersion();
			if (v1 < v2) return -1;
			if (v2 < v1) return 1;
			return 0;
		}
	}
}
