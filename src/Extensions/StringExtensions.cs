using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Platform.Extensions
{
	/// <summary>
	/// 
	/// </summary>
	public static class StringExtensions
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="isformencoded"></param>
		/// <returns></returns>
		/// <exception cref="System.Exception"></exception>
		public static string UriDecode( this string source, bool isformencoded )
		{
			if ( source == null ) return null;

			StringBuilder buffer = new StringBuilder();
			for ( int i=0; i<source.Length; i++)
			{
				// It is allowed to send '+' codes to services that are html form data compliant
				if ( isformencoded && source[i] == '+' ) 
				{
					buffer.Append(' ');
				}
				else
				if (source[i] != '%')
				{
					buffer.Append(source[i]);
				}
				else
				{
					// A '%' needs two hex digits after it, so fewer than two remaining characters
					// is rejected as malformed.
					if (i + 2 >= source.Length) throw new Exception("Invalid Uri Format");
					// The result is a single UTF-16 code unit per escape; multi-byte UTF-8
					// sequences come out as one char per byte, not combined.
					int? c = source.Substring(i + 1, 2).ToInt32(16, -1);
					if (c == -1) throw new Exception("Invalid Uri Format");
					buffer.Append((char)c.Value);
					i += 2;
				}
			}
			return buffer.ToString();
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="plainset"></param>
		/// <param name="useformencoding"></param>
		/// <returns></returns>
		public static string UriEncode( this string source, string plainset, bool useformencoding )
		{
			if ( source == null ) return null;

			// With form encoding a literal '+' must be escaped, otherwise the decoder would turn
			// it back into a space.
			if ( useformencoding ) plainset = plainset.Replace("+","");

			var s = new StringBuilder();
			for ( int i=0; i<source.Length; i++)
			{
				if ( useformencoding && source[i] == ' ' )
				{
					s.Append('+');
				}
				else
				if ( plainset.IndexOf(source[i]) != -1 )
				{
					s.Append(source[i]);
				}
				else
				{
					// Only the low byte of the char is emitted, so characters above 0xFF lose
					// their high byte; for example 'é' (0xE9) gives "%E9".
					s.AppendFormat("%{0:X2}", (byte)source[i] );
				}
			}
			return s.ToString();
		}
		private static bool NeedEscape( this string src, int i )
		{
			Char c = src[i];
			// A char is escaped when it is a control char, a quote or backslash, a surrogate
			// without its partner, a JavaScript line separator, or a '/' directly after '<'.
			return c < 32 || 
						 c == '"' || 
						 c == '\\' ||
			// Broken lead surrogate
			( c >= '\uD800' && c <= '\uDBFF' &&
			  ( i == src.Length - 1 ||
				src[ i + 1 ] < '\uDC00' ||
				src[ i + 1 ] > '\uDFFF' ) ) ||
			// Broken tail surrogate
			( c >= '\uDC00' && c <= '\uDFFF' &&
				( i == 0 ||
				  src[ i - 1 ] < '\uD800' ||
				  src[ i - 1 ] > '\uDBFF' ) ) ||
			// To produce valid JavaScript
			c == '\u2028' || 
			c == '\u2029' ||
			// Escape '/' so "</script>" is not allowed to appear in strings.
			( c == '/' && i > 0 && src[ i - 1 ] == '<' );		
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="src"></param>
		/// <returns></returns>
		public static string EncodeJsonString(this string src )
		{
			StringBuilder sb = new StringBuilder();
			int start = 0;
			
			// Runs of unescaped characters are copied in one Append from start to i, so start must
			// always point just past the last escaped character.
			for ( int i=0; i < src.Length; i++ )
				if ( src.NeedEscape( i ) )
				{
					sb.Append( src, start, i - start );
					switch ( src[i] )
					{
						case '\b': sb.Append("\\b");  break;
						case '\f': sb.Append("\\f");  break;
						case '\n': sb.Append("\\n");  break;
						case '\r': sb.Append("\\r");  break;
						case '\t': sb.Append("\\t");  break;
						case '"' : sb.Append("\\\"");  break;
						case '\\': sb.Append("\\\\"); break;
						case '/' : sb.Append("\\/");  break;
						default:
							sb.Append("\\u");
							sb.Append(((int)src[i]).ToString("x04"));
							break;
					}
					start = i + 1;
				}
			
			// Copies the tail after the last escape; when nothing was escaped this is the whole
			// input.
			sb.Append( src, start, src.Length - start );
			return sb.ToString();
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="replacement"></param>
		/// <returns></returns>
		public static string ReplaceNewLines( this string source, string replacement = " " )
		{
			// "\r\n" must be replaced first so a Windows line break yields one replacement, not
			// two.
			return source.Replace( "\r\n", replacement ).Replace( "\r", replacement ).Replace( "\n", replacement );
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="replacementChar"></param>
		/// <returns></returns>
		public static string MakeValidFileName( this string source, char replacementChar = '_' )
		{
			var invalidChars = new HashSet<char>(Path.GetInvalidFileNameChars());
			return new string(source.Select(c => invalidChars.Contains(c) ? replacementChar : c).ToArray());
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="replacementChar"></param>
		/// <returns></returns>
		public static string MakeValidFilePath( this string source, char replacementChar = '_' )
		{
			var invalidChars = new HashSet<char>(Path.GetInvalidPathChars());
			return new string(source.Select(c => invalidChars.Contains(c) ? replacementChar : c).ToArray());
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="text"></param>
		/// <param name="search"></param>
		/// <param name="comparison"></param>
		/// <returns></returns>
		public static bool Contains( this string text, string search, StringComparison comparison )
		{
			if ( text == null || search == null ) return false;
			// An empty text or empty search returns false, unlike string.IndexOf, which treats an
			// empty search as found.
			if ( string.IsNullOrEmpty( text ) ) return false;
			if ( string.IsNullOrEmpty( search ) ) return false;
			return text.IndexOf(search, comparison) >= 0;
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		/// <returns></returns>
		public static bool IsEqualTo( this string source, string target )
		{
			return source.IsEqualTo( target, StringComparison.CurrentCultureIgnoreCase );
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		/// <param name="ignoreCase"></param>
		/// <returns></returns>
		public static bool IsEqualTo( this string source, string target, bool ignoreCase )
		{
			if (ignoreCase) return source.IsEqualTo(target, StringComparison.CurrentCultureIgnoreCase);
			return source.IsEqualTo(target, StringComparison.CurrentCulture);
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		/// <param name="comparison"></param>
		/// <returns></returns>
		public static bool IsEqualTo( this string source, string target, StringComparison comparison )
		{
			if ( source == null && target == null ) return true;
			if ( source == null && target != null ) return false;
			if ( source != null && target == null ) return false;
			return String.Compare( source, target, comparison ) == 0;
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		/// <returns></returns>
		public static bool IsEqualToAfterTrim( this string source, string target )
		{
			return String.Compare( source?.Trim(), target?.Trim(), StringComparison.CurrentCultureIgnoreCase ) == 0;
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		/// <returns></returns>
		public static bool IsContainedAfterTrim( this string source, IEnumerable<string> target )
		{
			if ( target == null ) return false;
			return target.Any( t => t.IsEqualToAfterTrim( source ) );
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		/// <param name="ignorecase"></param>
		/// <returns></returns>
		public static bool StartEquals( this string source, string target, bool ignorecase )
		{
			// Only the shorter length is compared, so a string is considered to start-equal any of
			// its prefixes, and an empty string matches anything.
			var c = Math.Min( source.Length, target.Length );
			if ( ignorecase )
			{
				for ( int i=0; i<c; i++ )
				{
					if ( Char.ToUpper( source[i] ) != Char.ToUpper( target[i] ) ) return false;
				}
			}
			else
			{
				for ( int i=0; i<c; i++ )
				{
					if ( source[i] != target[i] ) return false;
				}
			}
			return true;
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="message"></param>
		/// <param name="ignoreEmptyLines"></param>
		/// <returns></returns>
		public static IEnumerable<string> SplitLines( this string message, bool ignoreEmptyLines )
		{
			if ( message == null ) yield break;
			using ( var reader = new StringReader( message ) )
			{
				while ( true )
				{
					string line = reader.ReadLine();
					if ( line == null ) break;
					// Stray '\r' or '\n' left inside a line are removed as well.
					line = line.Replace( "\r", "" ).Replace( "\n", "" );
					if ( line.IsNullOrWhiteSpace() && ignoreEmptyLines ) continue;
					yield return line;
				}
			}
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="prefix"></param>
		/// <returns></returns>
		public static string BlockFormat( this string source, string prefix )
		{
			source = source.Replace("\r\n", "\n").Replace("\r", "\n");
			StringBuilder r = new StringBuilder();
			// Each line is trimmed of surrounding whitespace before the prefix is added, so
			// original indentation is lost.
			foreach ( var line in source.Split('\n').Select(l=>l.Trim(new [] {'\r','\n','\t',' '} )) ) r.AppendLine( line.Insert( 0, prefix ) );
			return r.ToString();
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="prefix"></param>
		/// <param name="args"></param>
		/// <returns></returns>
		public static IEnumerable<string> FormatList( this IEnumerable<string> source, string prefix, params object[] args )
		{
			prefix = String.Format( prefix, args );
			// Later items are indented by the formatted prefix length so they line up under the
			// first item.
			var margin = new string(' ', prefix.Length);
			return source.Take(1).Select( s => prefix + s )
							.Concat(source.Skip(1).Select( s => margin + s ));
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="seperator"></param>
		/// <returns></returns>
		public static string ToString( this IEnumerable<string> source, string seperator )
		{
			return String.Join( seperator, source.Where( s => !string.IsNullOrEmpty(s) ).ToArray() );
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="seperator"></param>
		/// <returns></returns>
		public static KeyValuePair<string,string> SplitKeyAndValue( this string source, char seperator )
		{
			var index = source.IndexOf( seperator );
			if ( index == -1 ) return new KeyValuePair<string,string>( source, "" );

			// Only the key is trimmed; the value keeps its leading and trailing whitespace.
			return new KeyValuePair<string, string>( source.Substring(0,index).Trim(), source.Substring(index+1));
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="pattern"></param>
		/// <param name="ignorecase"></param>
		/// <returns></returns>
		public static bool PatternMatch( this string source, string pattern, bool ignorecase )
		{
			if ( source == null || pattern == null ) return false;
			if ( ignorecase )
			{
				source = source.ToUpper();
				pattern = pattern.ToUpper();
			}
			// The matcher is greedy-free: '*' consumes characters until the next pattern char
			// appears, with no backtracking if that guess fails.
			int si=0, ti=0;
			while ( si < source.Length && ti < pattern.Length )
			{
				switch ( pattern[ti] )
				{
					case '*': 
						// The char matching the next pattern char is left for that pattern char.
						if ( ti+1 < pattern.Length && source[si] == pattern[ti+1] ) { ti++; continue; }
						// On the last source char '*' is also ended, so a trailing '*' still
						// reaches the end of the pattern.
						if ( si == source.Length-1 ) ti++;
						break;
					case '?': ti++; break;
					default: 
						if ( source[si] != pattern[ti] ) return false;
						ti++;
						break;
				}
				si++;
			}
			// Both strings must be fully consumed; a pattern left with characters, including a
			// trailing '*' on an empty source, does not match.
			return si==source.Length && ti==pattern.Length;
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="seperators"></param>
		/// <returns></returns>
		public static string[] SplitOnce( this string source, params char[] seperators )
		{
			var index = source.IndexOfAny( seperators );
			if ( index == -1 ) return new [] { source, "" };
			return new [] { source.Substring(0,index), source.Substring(index+1) };
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="chars"></param>
		/// <returns></returns>
		public static int IndexOfOther( this string source, string chars )
		{
			return source.IndexOfOther( chars.ToCharArray() );
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="chars"></param>
		/// <returns></returns>
		public static int IndexOfOther( this string source, char[] chars )
		{
			return source.IndexOfOther( chars, 0 );
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="chars"></param>
		/// <param name="startIndex"></param>
		/// <returns></returns>
		public static int IndexOfOther( this string source, string chars, int startIndex )
		{
			return source.IndexOfOther( chars.ToCharArray(), startIndex );
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="chars"></param>
		/// <returns></returns>
		public static string Filter( this string source, params char[] chars )
		{
			StringBuilder b = new StringBuilder();
			foreach ( var c in source ) if ( Array.IndexOf( chars, c ) == -1 ) b.Append( c );
			return b.ToString();
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="chars"></param>
		/// <param name="startIndex"></param>
		/// <returns></returns>
		public static int IndexOfOther( this string source, char[] chars, int startIndex )
		{
			for ( int i=startIndex; i<source.Length; i++ )
			{
				if ( !chars.Contains( source[i] ) ) return i;
			}
			// Returns source.Length, not -1, when every remaining character is in the set.
			return source.Length;
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="seperator"></param>
		/// <returns></returns>
		public static string TakePart( this StringBuilder source, string seperator )
		{
			var s = source.ToString();
			var index = s.IndexOf( seperator );
			// With no separator the whole buffer is returned and the builder is emptied.
			if ( index == -1 ) { source.Length = 0; return s; }
			source.Remove( 0, index + seperator.Length );
			return s.Substring( 0, index );
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public static bool IsNullOrWhiteSpace( this string text )
		{
			if ( string.IsNullOrEmpty( text ) ) return true;
			foreach ( var ch in text ) if ( !char.IsWhiteSpace(ch) ) return false;
			return true;
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="search"></param>
		/// <returns></returns>
		public static int SearchAfter( this StringBuilder source, string search )
		{
			return source.SearchAfter(0, search);
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="offset"></param>
		/// <param name="search"></param>
		/// <returns></returns>
		public static int SearchAfter( this StringBuilder source, int offset, string search )
		{
			// An empty search returns -1 instead of matching at the offset.
			if ( search.Length == 0 ) return -1;
			if ( source.Length-offset < search.Length ) return -1;
			for ( int s=offset; s<=source.Length-search.Length; s++)
			{
				int j;
				for ( j=0; j<search.Length && source[s+j] == search[j]; j++) ;
				if ( j == search.Length )
				{
					// Returns the index just past the match, for example "abc" searching "b" gives
					// 2.
					return s+search.Length;
				}
			}
			return -1;
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="search"></param>
		/// <returns></returns>
		public static int IndexOfEnd( this StringBuilder source, string search )
		{
			return source.IndexOfEnd( search, 0 );
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="search"></param>
		/// <param name="offset"></param>
		/// <returns></returns>
		public static int IndexOfEnd( this StringBuilder source, string search, int offset )
		{
			var i = source.IndexOf( search, offset );
			if ( i != -1 ) i += search.Length;
			return i;
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="search"></param>
		/// <returns></returns>
		public static int IndexOf( this StringBuilder source, string search )
		{
			return source.IndexOf( search, 0 );
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="search"></param>
		/// <param name="offset"></param>
		/// <returns></returns>
		public static int IndexOf( this StringBuilder source, string search, int offset )
		{
			if ( search.Length == 0 ) return -1;
			if ( source.Length-offset < search.Length ) return -1;
			for ( int s=offset; s<=source.Length-search.Length; s++)
			{
				int j;
				for ( j=0; j<search.Length && source[s+j] == search[j]; j++) ;
				if ( j == search.Length )
				{
					return s;
				}
			}
			return -1;
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="length"></param>
		/// <param name="trim"></param>
		/// <returns></returns>
		public static string Truncate( this string source, int length, string trim = "..." )
		{
			if ( source == null ) return null;
			if ( source.Length <= length ) return source;
			// The result is exactly length characters including the trim marker; length must be at
			// least trim.Length or Substring throws.
			return source.Substring( 0, length - trim.Length ) + trim;
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="replacements"></param>
		/// <param name="default"></param>
		/// <returns></returns>
		public static string ReplaceVariables( this string source, Dictionary<string,string> replacements, string @default = "" )
		{
			return source.ReplaceVariables( s =>
			{
				string r;
				if ( replacements.TryGetValue(s,out r) ) return r;
				return null;
			}, @default );
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="replacements"></param>
		/// <param name="default"></param>
		/// <returns></returns>
		public static string ReplaceVariables( this string source, Func<string,string> replacements, string @default = "" )
		{
			StringBuilder b = new StringBuilder();

			// tail is the length of the template text that follows the substituted values.
			int c = 0, tail = source.Length;
			while (true)
			{
				// Replacement values are inserted back into source and scanned again, so values
				// containing braces can expand; 100 steps in a row inside substituted values is the
				// limit.
				if ( c == 100 ) throw new ApplicationException("ReplaceVariables possible infinite recursion detected");

				int start = source.IndexOf('{');
				if ( start < 0 ) break;
				// A brace in the template text itself starts a new count.
				if ( start >= source.Length - tail ) c = 0;
				// A "\{" is kept as literal text and skipped; the backslash is removed at the end.
				if ( start > 0 && source[start - 1] == '\\' )
				{
					b.Append( source.Substring(0, start + 1) );
					source = source.Substring(start + 1);
				}
				else
				{
					int end = source.IndexOf('}', start);
					// An unmatched '{' ends processing and the rest is kept as is.
					if ( end < 0 ) break;
					var v = replacements( source.Substring(start + 1, end - start - 1) ) ?? @default;
					if ( v != null )
					{
						// The substituted value is placed into source rather than the output, so
						// it is scanned again for further variables.
						tail = Math.Min( tail, source.Length - end - 1 );
						source = source.Substring(0, start) + v + ((end == source.Length - 1) ? "" : source.Substring(end + 1));
					}
					else
					{
						// Only reached when both the lookup and the default are null; the
						// placeholder is then kept verbatim.
						b.Append( source.Substring(0, end+1) );
						source = source.Substring(end + 1);
					}
				}
				c++;
			}
			// Unescaping happens once over the whole result, so escapes produced by replacement
			// values are unescaped too.
			return b.Append(source).ToString().Replace(@"\{","{").Replace(@"\\",@"\");
		}
	}
}
