/*
 * Reflection helpers that describe service interfaces' methods and delegate-typed properties as
 * message bus subjects and render them as C# source fragments. Methods expose their real
 * ParameterInfo; delegate properties get synthetic CallbackParameterInfo lists built from their
 * generic type arguments and cached per property. Each parameter list is split into a host name,
 * timeout and cancellation token, and the remaining content parameters a request carries, passed
 * alone as "request" or as members "request.Name". Subject and topic names come from attributes,
 * or else from member and type names with conventional prefixes and suffixes removed.
 */
using Platform.Extensions;
using Platform.MessageBus.Implementation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Platform.MessageBus.Rpc
{
	public static class MessageBusRpcExtensions
	{
		/// <summary>
		/// Stands in for ParameterInfo on delegate properties, whose generic type arguments carry
		/// no parameter names.
		/// </summary>
		internal class CallbackParameterInfo
		{
			public string Name { get; set; }
			public Type ParameterType { get; set; }
		}
		/// <summary>
		/// Filled once per property by GetParameters and never cleared, so each later call returns
		/// the same array instances.
		/// </summary>
		private static Dictionary<PropertyInfo, CallbackParameterInfo[]> CallbackInfo
			= new Dictionary<PropertyInfo, CallbackParameterInfo[]>();

		internal static CallbackParameterInfo[] GetParameters(this PropertyInfo info)
		{
			CallbackParameterInfo[] parameters;
			if (CallbackInfo.TryGetValue(info, out parameters))
			{
				return parameters;
			}
			int parametersCount = info.PropertyType.GenericTypeArguments.Length;
			// A Func's last generic argument is its return type, not a parameter, so it is left
			// out of the count.
			bool isFunc = info.PropertyType.Name.StartsWith("Func");

			if (isFunc) parametersCount--;

			// Attribute indexes are zero-based positions in the generic argument list; two
			// attributes with the same Index make ToDictionary throw.
			var customNames = info.GetCustomAttributes<MessageBusArgumentAttribute>().ToDictionary(t => t.Index, t => t.Name);

			var result = new List<CallbackParameterInfo>();
			// Only unnamed non-token arguments advance this counter, so Action<int,
			// CancellationToken, int> yields parameter1, cancelToken, parameter2.
			int parameterIndex = 1;
			for (int i = 0; i < parametersCount; i++)
			{
				string customName;
				if (!customNames.TryGetValue(i, out customName))
				{
					if (info.PropertyType.GenericTypeArguments[i] == typeof(CancellationToken))
					{
						customName = "cancelToken";
					}
					else
					{
						customName = $"parameter{parameterIndex++}";
					}
				}
				result.Add(new CallbackParameterInfo() { Name = customName, ParameterType = info.PropertyType.GenericTypeArguments[i] });
			}

			// Example: Func<string, CancellationToken, int> gives two entries, parameter1 of
			// string and cancelToken of CancellationToken.
			return CallbackInfo[info] = result.ToArray();
		}

		/// <summary>
		/// When the subject sets IncludeHostName this returns null, so a hostname parameter stays
		/// among the content parameters; otherwise the first string parameter named hostname is
		/// taken.
		/// </summary>
		internal static ParameterInfo GetHostNameParameter(this MethodInfo info, MessageBusSubjectAttribute subject)
		{
			if (subject?.IncludeHostName == true)
			{
				return null;
			}
			return info.GetParameters().FirstOrDefault(p => p.ParameterType == typeof(string) && p.Name.IsEqualToAfterTrim("hostname"));
		}

		/// <summary>
		/// Same rule as the host name, for a TimeSpan or TimeSpan? parameter named timeout and the
		/// IncludeTimeout flag.
		/// </summary>
		internal static ParameterInfo GetTimeoutParameter(this MethodInfo info, MessageBusSubjectAttribute subject)
		{
			if (subject?.IncludeTimeout == true)
			{
				return null;
			}
			return info.GetParameters().FirstOrDefault(p => (p.ParameterType == typeof(TimeSpan) || p.ParameterType == typeof(TimeSpan?)) && p.Name.IsEqualToAfterTrim("timeout"));
		}

		/// <summary>
		/// Matches by type alone, takes the first such parameter, and has no subject flag to turn
		/// it off.
		/// </summary>
		internal static ParameterInfo GetCancellationParameter(this MethodInfo info)
		{
			return info.GetParameters().FirstOrDefault(p => p.ParameterType == typeof(CancellationToken));
		}

		/// <summary>
		/// Synthetic names are only parameterN or cancelToken, so this matches only when a
		/// MessageBusArgumentAttribute names the argument hostname.
		/// </summary>
		internal static CallbackParameterInfo GetHostNameParameter(this PropertyInfo info, MessageBusSubjectAttribute subject)
		{
			if (subject?.IncludeHostName == true)
			{
				return null;
			}
			return info.GetParameters().FirstOrDefault(p => p.ParameterType == typeof(string) && p.Name.IsEqualToAfterTrim("hostname"));
		}

		internal static CallbackParameterInfo GetTimeoutParameter(this PropertyInfo info, MessageBusSubjectAttribute subject)
		{
			if (subject?.IncludeTimeout == true)
			{
				return null;
			}
			return info.GetParameters().FirstOrDefault(p => (p.ParameterType == typeof(TimeSpan) || p.ParameterType == typeof(TimeSpan?)) && p.Name.IsEqualToAfterTrim("timeout"));
		}

		internal static CallbackParameterInfo GetCancellationParameter(this PropertyInfo info)
		{
			return info.GetParameters().FirstOrDefault(p => p.ParameterType == typeof(CancellationToken));
		}

		/// <summary>
		/// Example: Func&lt;string, int&gt; returns int, while any Action returns void.
		/// </summary>
		internal static Type GetCallbackReturnType(this PropertyInfo info)
		{
			if (info.PropertyType.Name.StartsWith("Action")) return typeof(void);
			return info.PropertyType.GenericTypeArguments.Last();
		}

		/// <summary>
		/// Comparison is by reference, which holds because every helper here reads the same cached
		/// array from GetParameters.
		/// </summary>
		internal static CallbackParameterInfo[] GetContentParameters(this PropertyInfo info, MessageBusSubjectAttribute subject)
		{
			return info.GetParameters()
				.Where(p => p != info.GetHostNameParameter(subject) && p != info.GetTimeoutParameter(subject) && p != info.GetCancellationParameter())
				.ToArray();
		}

		internal static ParameterInfo[] GetContentParameters(this MethodInfo info, MessageBusSubjectAttribute subject)
		{
			return info.GetParameters()
				.Where(p => p != info.GetHostNameParameter(subject) && p != info.GetTimeoutParameter(subject) && p != info.GetCancellationParameter())
				.ToArray();
		}

		/// <summary>
		/// Example: interface IOrderService loses "I", then "Service", giving "Order"; the three
		/// suffixes are checked in order, so FooClientServer becomes Foo.
		/// </summary>
		internal static string NormalizeName(this Type type)
		{
			var name = type.Name;

			if (type.IsInterface && type.Name.StartsWith("I")) name = name.Substring(1);
			if (name.EndsWith("Service")) name = name.Substring(0, name.Length - "Service".Length);
			if (name.EndsWith("Server")) name = name.Substring(0, name.Length - "Server".Length);
			if (name.EndsWith("Client")) name = name.Substring(0, name.Length - "Client".Length);

			return name;
		}

		/// <summary>
		/// Example: method GetOrderAsync becomes GetOrder, and property StatusFunc becomes Status.
		/// </summary>
		internal static string NormalizeName(this MemberInfo member)
		{
			var name = member.Name;

			if (member is MethodInfo && name.EndsWith("Async")) name = name.Substring(0, name.Length - "Async".Length);
			if (member is EventInfo && name.EndsWith("Event")) name = name.Substring(0, name.Length - "Event".Length);
			if (member is PropertyInfo && name.EndsWith("Action")) name = name.Substring(0, name.Length - "Action".Length);
			if (member is PropertyInfo && name.EndsWith("Func")) name = name.Substring(0, name.Length - "Func".Length);

			return name;

		}

		/// <summary>
		/// A subject attribute with a null Name falls back to the normalized member name.
		/// </summary>
		internal static string GetSubjectName(this MemberInfo info)
		{
			return info.GetCustomAttribute<MessageBusSubjectAttribute>()?.Name ?? info.NormalizeName();
		}

		/// <summary>
		/// Returns source text: the literal null, or the timeout string wrapped in quotes.
		/// </summary>
		internal static string GetSubjectTimeout(this MemberInfo info)
		{
			var timeout = info.GetCustomAttribute<MessageBusSubjectAttribute>()?.Timeout;
			if (timeout == null) timeout = "null";
			else timeout = $"\"{timeout}\"";
			return timeout;
		}

		internal static string GetTopicName(this Type type)
		{
			return type.GetCustomAttribute<MessageBusTopicAttribute>()?.Name ?? type.NormalizeName();
		}

		/// <summary>
		/// Nullable is checked before generics because Nullable&lt;T&gt; is itself generic; its
		/// underlying Name is used, so int? renders as "Int32?".
		/// </summary>
		internal static string GetTypeName(this Type type)
		{
			var underlyingType = Nullable.GetUnderlyingType(type);
			if (underlyingType != null)
			{
				return underlyingType.Name + "?";
			}
			if (type.IsGenericType && type.Name.Contains('`'))
			{
				// Example: Dictionary<string, Guid> renders as "Dictionary<string,System.Guid>",
				// each argument going through this method recursively.
				StringBuilder typeName = new StringBuilder(type.Name.Substring(0, type.Name.IndexOf('`')));

				typeName.Append('<');
				var goFirst = true;
				foreach (var generic in type.GetGenericArguments())
				{
					if (!goFirst) typeName.Append(',');

					typeName.Append(GetTypeName(generic));
					goFirst = false;
				}
				typeName.Append('>');

				return typeName.ToString();
			}

			switch (type.Name)
			{
				case "String":
					return "string";
				case "Int32":
					return "int";
				case "Decimal":
					return "decimal";
				case "Object":
					return "object";
				case "Void":
					return "void";
				default:
					// FullName is null for open generic parameters, and the short Name is used
					// then. A nested type's "+" becomes the "." that C# writes.
					if (!string.IsNullOrWhiteSpace(type.FullName)) return type.FullName.Replace('+', '.');
					return type.Name;
			}
		}

		/// <summary>
		/// The exact "Task" test must precede the prefix test, so a plain Task is awaited without
		/// assigning a result while Task&lt;T&gt; is.
		/// </summary>
		internal static string CreateMethodResultCall(this Type type)
		{
			if (type.Name == "Void") return "";
			if (type.Name == "Task") return "await ";
			if (type.Name.StartsWith("Task")) return "var result = await ";

			return "var result = ";
		}

		internal static string CreateMethodReturnDeclaration(this Type type)
		{
			// We don't support async void methods
			if (type.Name.StartsWith("Task")) return "async " + GetTypeName(type);
			return GetTypeName(type);
		}

		/// <summary>
		/// Produces one argument expression per declared parameter, in order; a nullable timeout
		/// gets null and a plain one Timeout.InfiniteTimeSpan.
		/// </summary>
		internal static IEnumerable<string> GetCommandCallParameters(this MethodInfo info, MessageBusSubjectAttribute subject)
		{
			var parameters = info.GetContentParameters(subject);
			foreach (var parameter in info.GetParameters())
			{
				if (parameter == info.GetHostNameParameter(subject)) yield return "LocalHostName";
				else if (parameter == info.GetTimeoutParameter(subject)) yield return parameter.ParameterType == typeof(TimeSpan?) ? "null" : "Timeout.InfiniteTimeSpan";
				else if (parameter == info.GetCancellationParameter()) yield return "cancellationToken";
				else if (parameters.Count() == 1) yield return "request";
				else if (parameters.Count() > 1) yield return $"request.{parameter.Name}";
			}
		}

		/// <summary>
		/// Same mapping as GetCommandCallParameters except that the cancellation token is passed as
		/// cancelToken.
		/// </summary>
		internal static IEnumerable<string> GetRequestCallParameters(this MethodInfo info, MessageBusSubjectAttribute subject)
		{
			var parameters = info.GetContentParameters(subject);
			foreach (var parameter in info.GetParameters())
			{
				if (parameter == info.GetHostNameParameter(subject))
					yield return "LocalHostName";
				else if (parameter == info.GetTimeoutParameter(subject))
					yield return parameter.ParameterType == typeof(TimeSpan?) ? "null" : "Timeout.InfiniteTimeSpan";
				else if (parameter == info.GetCancellationParameter())
					yield return "cancelToken";
				else if (parameters.Count() == 1)
					yield return "request";
				else if (parameters.Count() > 1)
					yield return $"request.{parameter.Name}";
			}
		}

		/// <summary>
		/// Content parameters are declared with a "p" prefix, which CreateParameterAssignment
		/// relies on when copying pX into member X.
		/// </summary>
		internal static string GetParameterPrefix(this ParameterInfo parameter, MethodInfo info, MessageBusSubjectAttribute subject)
		{
			bool found = info.GetContentParameters(subject).Contains(parameter);
			if (!found)
				return "";
			return "p";
		}

		/// <summary>
		/// Example: (string hostname, int id, CancellationToken ct) becomes "string hostname, int
		/// pid, System.Threading.CancellationToken ct".
		/// </summary>
		internal static string CreateParameterDeclaration(this MethodInfo info, MessageBusSubjectAttribute subject)
		{
			return string.Join(", ", info.GetParameters().Select(p => $"{p.ParameterType.GetTypeName()} {p.GetParameterPrefix(info, subject)}{p.Name}"));
		}

		internal static string CreateParameterAssignment(this ParameterInfo[] parameters)
		{
			return string.Join(", ", parameters.Select(p => $"{p.Name} = p{p.Name}"));
		}

		/// <summary>
		/// Callback parameters carry no prefix, so each member is assigned from the same-named
		/// variable.
		/// </summary>
		internal static string CreateParameterAssignment(this CallbackParameterInfo[] parameters)
		{
			return string.Join(", ", parameters.Select(p => $"{p.Name} = {p.Name}"));
		}
	}
}
