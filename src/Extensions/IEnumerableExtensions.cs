/*
 * Adds LINQ-style helpers over sequences: min and max that return a given fallback on an empty
 * source, single-match lookups that return default unless exactly one item fits, a distinct string
 * join, and a longest common prefix over strings. Most of them call Count() before the real query,
 * so the source is enumerated more than once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Platform.Extensions
{
    public static class IEnumerableExtensions
    {
        public static HashSet<TEntity> ToHashSet<TEntity>(this IEnumerable<TEntity> source) => new HashSet<TEntity>(source);

        public static T MinOrDefault<T>(this IEnumerable<T> source, T value)
        {
            // The empty check comes first because Min on an empty sequence of a non-nullable type
            // throws.
            if (source.Count() == 0)
                return value;

            return source.Min();
        }

        public static U MinOrDefault<T, U>(this IEnumerable<T> source, Func<T, U> accesser, U value)
        {
            if (source.Count() == 0)
                return value;

            return source.Min(accesser);
        }

        public static T MaxOrDefault<T>(this IEnumerable<T> source, T value)
        {
            if (source.Count() == 0)
                return value;

            return source.Max();
        }

        public static U MaxOrDefault<T, U>(this IEnumerable<T> source, Func<T, U> accesser, U value)
        {
            if (source.Count() == 0)
                return value;

            return source.Max(accesser);
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T element in source)
                action(element);
        }

        /// <summary>
        /// A null source gives an empty string. Null items are dropped and duplicates are removed
        /// by their string form, e.g. 1, null, 2, 1 joined with "," gives "1,2".
        /// </summary>
        public static string JoinDistinct<T>(this IEnumerable<T> source, string seperator) => source == null ? "" : string.Join(seperator, source.Where(s => s != null).Select(s => s.ToString()).Distinct().ToArray());

        public static T SingularOrDefault<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            IEnumerable<T> matches = source.Where(predicate);
            // More than one match also yields default, not the first match.
            if (matches.Count() == 1)
                return matches.First();

            return default;
        }

        public static T SingularOrDefault<T>(this IEnumerable<T> source)
        {
            if (source.Count() == 1)
                return source.First();

            return default;
        }

        public static string LongestCommonPrefix(this IEnumerable<string> source, bool caseInsensitive)
        {
            if (source.Count() == 0)
                return "";

            int length = source.Min(s => s.Length);
            if (length == 0)
                return "";

            string prefix = source.First().Substring(0, length);
            // The result is upper-cased in this mode. E.g. "Apple" and "apricot" give length 5 and
            // prefix "APPLE". The first mismatch is at index 2 ('P' vs 'R'), so "AP" is returned.
            if (caseInsensitive)
            {
                prefix = prefix.ToUpper();
                for (int i = 0; i < length; i++)
                    if (source.Skip(1).Any(s => char.ToUpper(s[i]) != prefix[i]))
                        return prefix.Substring(0, i);
            }
            else
            {
                for (int i = 0; i < length; i++)
                    if (source.Skip(1).Any(s => s[i] != prefix[i]))
                        return prefix.Substring(0, i);
            }

            return prefix;
        }
    }
}
