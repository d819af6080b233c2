/*
 * Wraps one value of any type as event data, with implicit conversions in both directions.
 */
using System;

namespace Platform
{
    public class GenericEventArgs<T> : EventArgs
    {
        private T _Item = default(T);
        public GenericEventArgs()
        {
        }

        public GenericEventArgs(T value)
        {
            _Item = value;
        }

        public static implicit operator T(GenericEventArgs<T> source)
        {
            // A null wrapper converts to default(T), and a null value converts to a null wrapper
            // rather than to a wrapper holding null.
            return source == null ? default(T) : source.Item;
        }

        public static implicit operator GenericEventArgs<T>(T source)
        {
            return source == null ? null : new GenericEventArgs<T>(source);
        }

        public T Item
        {
            get { return _Item; }
            set { _Item = value; }
        }
    }
}
