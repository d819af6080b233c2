using System;

namespace Platform.MessageBus.Implementation
{
    /// <summary>
    /// Names the argument at a zero-based position of a Func/Action callback property, for the
    /// generated code; arguments without one get generated names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class MessageBusArgumentAttribute : Attribute
    {
        public MessageBusArgumentAttribute(int index, string name)
        {
            Index = index;
            Name = name;
        }

        public int Index { get; }
        public string Name { get; }
    }
}
