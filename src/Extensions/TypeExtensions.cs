/*
 * Decides whether a type holds a single value rather than a composite object. That covers
 * primitives, enums, a fixed set of value-like types, nullable forms of these, and any type whose
 * TypeCode is not Object.
 */
using System;
using System.Linq;

namespace Platform.Extensions
{
	/// <summary>
	/// 
	/// </summary>
	public static class TypeExtensions
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public static bool IsSimpleType(this Type type)
		{
			if (type.IsPrimitive) return true;
			if (type.IsEnum) return true;
			if (new[] { typeof(string), typeof(decimal), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid) }.Contains(type)) return true;

			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>) && IsSimpleType(type.GetGenericArguments()[0])) return true;

			if (Type.GetTypeCode(type) != TypeCode.Object) return true;

			return false;
		}
	}
}
