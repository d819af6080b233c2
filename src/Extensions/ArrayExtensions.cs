/*
 * Returns a new array rotated right by count places (left when negative), wrapping at the end; an
 * empty input gives an empty array.
 */
using System;

namespace Platform.Extensions
{
    public static class ArrayExtensions
    {
        public static T[] Shift<T>(this T[] source, Int32 count)
        {
            if (source.Length == 0)
            {
                return (new T[0]);
            }
            count %= source.Length;
            var output = new T[source.Length];
            for (var origin = 0; origin < source.Length; origin++)
            {
                // Adding Length keeps the index non-negative: count -1 on length 4 sends index 0
                // to 3.
                output[(origin + count + source.Length) % (source.Length)] = source[origin];
            }
            return (output);
        }
    }
}
