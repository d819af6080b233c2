using System;
using System.Globalization;

namespace Platform.Extensions
{
	/// <summary>
	/// Converts text to numbers and durations; empty, bad or overflowing text gives null or the default
	/// </summary>
	public static class StringConversionExtensions
	{
		/// <summary>
		/// The decimal text as a byte
		/// </summary>
		public static byte? ToByte( this string source ) => source.ToByte( 10 );

		/// <summary>
		/// The text in the radix as a byte
		/// </summary>
		public static byte? ToByte( this string source, int radix )
		{
			long? value = source.ToInt64( radix );
			return value >= byte.MinValue && value <= byte.MaxValue ? (byte?) value : null;
		}

		/// <summary>
		/// The text in the radix as an unsigned 16 bit number
		/// </summary>
		public static ushort? ToUInt16( this string source, int radix )
		{
			long? value = source.ToInt64( radix );
			return value >= ushort.MinValue && value <= ushort.MaxValue ? (ushort?) value : null;
		}

		/// <summary>
		/// The text in the radix as a 32 bit number
		/// </summary>
		public static int? ToInt32( this string source, int radix )
		{
			long? value = source.ToInt64( radix );
			return value >= int.MinValue && value <= int.MaxValue ? (int?) value : null;
		}

		/// <summary>
		/// The text in the radix as a 32 bit number, or the default
		/// </summary>
		public static int? ToInt32( this string source, int radix, int? @default ) => source.ToInt32( radix ) ?? @default;

		private static long? ToInt64( this string source, int radix )
		{
			if ( string.IsNullOrEmpty( source ) ) return null;
			long value = 0;
			foreach ( char c in source )
			{
				int digit = Char.IsDigit( c ) ? c - '0' : Char.IsLetter( c ) ? Char.ToLowerInvariant( c ) - 'a' + 10 : radix;
				if ( digit < 0 || digit >= radix || value > ( long.MaxValue - digit ) / radix ) return null;
				value = value * radix + digit;
			}
			return value;
		}

		/// <summary>
		/// A duration such as "500ms", "6s", "2m", "1h", "1d" or "hh:mm:ss"; bad text gives the default
		/// </summary>
		public static TimeSpan? ToTimeSpan( this string source, TimeSpan? @default )
		{
			if ( string.IsNullOrWhiteSpace( source ) ) return @default;
			source = source.Trim().ToLowerInvariant();
			string[] units = { "ms", "s", "m", "h", "d" };
			double[] milliseconds = { 1, 1000, 60000, 3600000, 86400000 };
			for ( int i = 0; i < units.Length; i++ )
			{
				if ( source.EndsWith( units[i] ) && double.TryParse( source.Substring( 0, source.Length - units[i].Length ), NumberStyles.Float, CultureInfo.InvariantCulture, out double value ) )
					return Math.Abs( value * milliseconds[i] ) < TimeSpan.MaxValue.TotalMilliseconds ? TimeSpan.FromMilliseconds( value * milliseconds[i] ) : @default;
			}
			return TimeSpan.TryParse( source, CultureInfo.InvariantCulture, out TimeSpan result ) ? result : @default;
		}
	}
}
