/*
 * Adds the current and proposed values to the standard property-changing event data; both are
 * boxed as object and fixed when the object is created.
 */
using System.ComponentModel;

namespace Platform
{
    public class PropertyValueChangingEventArgs : PropertyChangingEventArgs
    {
        private object _OldValue;
        private object _NewValue;
        public PropertyValueChangingEventArgs(string name, object oldvalue, object newvalue) : base(name)
        {
            _OldValue = oldvalue;
            _NewValue = newvalue;
        }

        public object NewValue { get { return _NewValue; } }
        public object OldValue { get { return _OldValue; } }
    }
}
