using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Platform.Extensions
{
	/// <summary>
	/// 
	/// </summary>
	public static class XmlConvert
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		/// <exception cref="Exception"></exception>
		public static object Convert( string source, Type type )
		{
			if ( Nullable.GetUnderlyingType( type ) != null ) 
			{
				// An empty string for a nullable type means null rather than a parse error.
				if ( String.IsNullOrEmpty(source) ) 
				{
					return null;
				}
				type = Nullable.GetUnderlyingType( type );
			}
			string typename = type.Name;

			if ( type == typeof(byte[]) ) 
			{
				return System.Convert.FromBase64String( source );
			}

			if ( type.IsEnum ) 
			{
				return Enum.Parse(type, source);
			}

			switch ( typename )
			{
				case "Boolean": return System.Xml.XmlConvert.ToBoolean( source );
				case "Char": return System.Xml.XmlConvert.ToChar( source );
				case "Decimal": return System.Xml.XmlConvert.ToDecimal( source );
				case "SByte": return System.Xml.XmlConvert.ToSByte( source );
				case "Int16": return System.Xml.XmlConvert.ToInt16( source );
				case "Int32": return System.Xml.XmlConvert.ToInt32( source );
				case "Int64": return System.Xml.XmlConvert.ToInt64( source );
				case "Byte": return System.Xml.XmlConvert.ToByte( source );
				case "UInt16": return System.Xml.XmlConvert.ToUInt16( source );
				case "UInt32": return System.Xml.XmlConvert.ToUInt32( source );
				case "UInt64": return System.Xml.XmlConvert.ToUInt64( source );
				case "Single": return System.Xml.XmlConvert.ToSingle( source );
				case "Double": return System.Xml.XmlConvert.ToDouble( source );
				case "TimeSpan": return System.Xml.XmlConvert.ToTimeSpan( source );
				case "DateTime": return System.Xml.XmlConvert.ToDateTime( source, XmlDateTimeSerializationMode.RoundtripKind );
				case "DateTimeOffset": return System.Xml.XmlConvert.ToDateTimeOffset( source );
				case "Guid": return System.Xml.XmlConvert.ToGuid( source );
				case "Uri": return new Uri(source);
				case "String": return source;
				// Types not named above go through IConvertible and throw when that conversion is
				// unsupported.
				default:     return System.Convert.ChangeType(source, type);
			}
		}
		/// <summary>
		/// 
		/// </summary>
		/// <typeparam name="TModel"></typeparam>
		/// <param name="reader"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public static TModel ReadObject<TModel>( this XmlReader reader, CancellationToken cancellationToken = default(CancellationToken) ) where TModel:class,new()
		{
			// Whitespace the reader keeps between elements is skipped.
			if ( reader.NodeType == XmlNodeType.Whitespace ) reader.MoveToContent();
			if ( reader.NodeType != XmlNodeType.Element ) return null;
			// ReadFrom consumes the whole element and leaves the reader on the next node, which
			// lets ReadCollectionAsync loop.
			var el = XElement.ReadFrom( reader ) as XElement;
			if ( el == null ) return null;

			var type = typeof(TModel);
			var result = new TModel();

			// All descendants are matched by local name, so nested elements can set top-level
			// properties with the same name.
			foreach ( var e in el.Descendants() )
			{
				var p = type.GetProperty( e.Name.LocalName );
				if ( p == null || p.GetSetMethod() == null ) continue; // Did not have a property or no public setmethod so can't set it.
				// Cancellation returns null, which callers cannot tell apart from no element.
				if ( cancellationToken.IsCancellationRequested ) return null;

				object v;
				try
				{
					// Values that fail to convert are skipped, leaving the property at its
					// default.
					v = XmlConvert.Convert( e.Value, p.PropertyType );
				}
				catch (Exception)
				{
					continue;
				}
				try
				{
					p.SetValue( result, v );
				}
				catch (Exception)
				{
				}
			}
			
			return result; // No sense in throwing an exception if the classes are not in sync (internal error)
		}
		/// <summary>
		/// 
		/// </summary>
		/// <typeparam name="TModel"></typeparam>
		/// <param name="reader"></param>
		/// <param name="name"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public static IEnumerable<TModel> ReadCollectionAsync<TModel>( this XmlReader reader, string name, CancellationToken cancellationToken = default(CancellationToken) ) where TModel:class,new()
		{
			while ( !cancellationToken.IsCancellationRequested )
			{
				var t = reader.ReadObject<TModel>( cancellationToken );
				// Stops at the first node, past whitespace, that is not an element, or at
				// cancellation; the name argument is not used.
				if ( t == null ) yield break;
				yield return t;
			}
		}
	}
}
