/*
 * Adds the old and new values to the standard property-changed event data, so handlers can compare
 * them; both are boxed as object and fixed at construction.
 */
using System.ComponentModel;

namespace Platform
{
    public class PropertyValueChangedEventArgs : PropertyChangedEventArgs
    {
        private object _OldValue;
        private object _NewValue;
        public PropertyValueChangedEventArgs(string name, object oldvalue, object newvalue) : base(name)
        {
            _OldValue = oldvalue;
            _NewValue = newvalue;
        }

        public object NewValue { get { return _NewValue; } }
        public object OldValue { get { return _OldValue; } }
    }
}
