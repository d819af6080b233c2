/*
 * Declares a single contract that builds a Type from a name, a parent type and a property map.
 */
using System;
using System.Collections.Generic;

namespace Platform.MessageBus.Abstract
{
    public interface ICodeFactory
    {
        Type CreateSimpleClass(string name, Type parent, Dictionary<string, Type> properties);
    }
}
