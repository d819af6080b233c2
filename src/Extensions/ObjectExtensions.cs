/*
 * Reads properties or fields, sets properties and calls methods by reflection, addressed by a
 * dotted path such as "Owner.Address.City". GetPropertyValue and GetFieldValue walk the path one
 * segment at a time, replacing the current object with each member's value. SetPropertyValue and
 * InvokeMethod resolve everything before the last dot through GetPropertyValue, so those segments
 * must be properties, and then act on the final segment. When the object passed in or reached is a
 * Type, static members of that type are searched; otherwise instance members of its runtime type,
 * public and non-public alike.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Platform.Extensions
{
    public static class ObjectExtensions
    {
        public static object GetPropertyValue(this object item, string name, params object[] indexes)
        {
            //Loop till empty path
            while (true)
            {
                //Parse property
                var prop = name;
                // Splits off the first segment: for "A.B.C" this pass reads A and leaves "B.C",
                // and after "C" the path is empty, whose empty segment returns the final value. An
                // empty segment from a leading, doubled or trailing dot ends the walk early, so
                // "A..B" returns the value of A and an empty name returns item itself.
                var splitIndex = name.IndexOf('.');
                if (splitIndex == -1)
                    name = "";
                else
                {
                    prop = name.Substring(0, splitIndex);
                    name = name.Substring(splitIndex + 1);
                }

                //Null path part
                if (string.IsNullOrEmpty(prop))
                    return item;

                //Can't reference null
                if (item == null)
                    throw new NullReferenceException();

                //Get type information
                var t = item is Type ? item as Type : item.GetType();
                // A Type selects its static members, so "Name" on typeof(X) reads a static X.Name
                // rather than the Type object's own Name. The lookup also adds the public
                // properties of every implemented interface and keeps the first non-indexed match
                // by name.
                var flags = item is Type ? BindingFlags.Static : BindingFlags.Instance;

                //Look for property
                var propinfo = t.GetProperties(flags | BindingFlags.Public | BindingFlags.NonPublic)
                    .Concat(t.GetInterfaces().SelectMany(i => i.GetProperties()))
                    .FirstOrDefault(p => p.Name == prop && p.GetIndexParameters().Length == 0);

                //Throw exception 
                if (propinfo == default(PropertyInfo))
                    throw new MissingMemberException(string.Format("The property {1} was not found on type {0}", t.Name, prop));

                //Get value
                item = propinfo.GetValue(item, indexes);
            }
        }

        /// <summary>
        /// Same path walk as GetPropertyValue, but each segment must name a field; GetField with
        /// these flags finds no private field declared on a base type, and no interface search is
        /// made.
        /// </summary>
        public static object GetFieldValue(this object item, string name, params object[] indexes)
        {
            //Loop till empty path
            while (true)
            {
                //Parse field
                var prop = name;
                var splitIndex = name.IndexOf('.');
                if (splitIndex == -1)
                    name = "";
                else
                {
                    prop = name.Substring(0, splitIndex);
                    name = name.Substring(splitIndex + 1);
                }

                //Null path part
                if (string.IsNullOrEmpty(prop))
                    return item;

                //Can't reference null
                if (item == null)
                    throw new NullReferenceException();

                //Get type information
                var t = item is Type ? item as Type : item.GetType();
                var flags = item is Type ? BindingFlags.Static : BindingFlags.Instance;

                //Look for field
                var fieldInfo = t.GetField(prop, flags | BindingFlags.Public | BindingFlags.NonPublic);

                //Throw exception 
                if (fieldInfo == default(FieldInfo))
                    throw new MissingMemberException(string.Format("The property {1} was not found on type {0}", t.Name, prop));

                //Get value
                item = fieldInfo.GetValue(item);
            }
        }

        /// <summary>
        /// For "A.B.C" the value of A.B is fetched through GetPropertyValue and C is set on it; a
        /// single-segment name sets the property directly on item.
        /// </summary>
        public static void SetPropertyValue(this object item, string name, object value, params object[] indexes)
        {
            //Navigate to parent
            var split = name.LastIndexOf('.');
            if (split != -1)
            {
                item = item.GetPropertyValue(name.Substring(0, split));
                name = name.Substring(split + 1);
            }

            //Can't reference null
            if (item == null)
                throw new NullReferenceException();

            //Get type information
            var t = item is Type ? item as Type : item.GetType();
            // The property is looked up on the type alone, with no interface search; GetProperty
            // throws AmbiguousMatchException if more than one property has the name.
            var flags = item is Type ? BindingFlags.Static : BindingFlags.Instance;

            //Look for property
            PropertyInfo propinfo = t.GetProperty(name, flags | BindingFlags.Public | BindingFlags.NonPublic);

            //Throw exception 
            if (propinfo == default(PropertyInfo))
                throw new MissingMemberException(string.Format("The property {1} was not found on type {0}", t.Name, name));

            //Set value
            propinfo.SetValue(item, value, indexes);
        }

        /// <summary>
        /// Resolves the target object the same way SetPropertyValue does, then calls the named
        /// method with args.
        /// </summary>
        public static object InvokeMethod(this object item, string name, params object[] args)
        {
            //Navigate to parent
            var split = name.LastIndexOf('.');
            if (split != -1)
            {
                item = item.GetPropertyValue(name.Substring(0, split));
                name = name.Substring(split + 1);
            }

            //Can't reference null
            if (item == null)
                throw new NullReferenceException();

            //Get type information
            var t = item is Type ? item as Type : item.GetType();
            var flags = item is Type ? BindingFlags.Static : BindingFlags.Instance;

            //Look for method
            while (true)
            {
                // GetMethod with NonPublic does not return private methods declared on a base
                // type, so the loop retries on each base type in turn; reaching a type whose
                // BaseType is null throws MissingMethodException. Matching is by name only, so an
                // overloaded name throws AmbiguousMatchException.
                var methodInfo = t.GetMethod(name, flags | BindingFlags.Public | BindingFlags.NonPublic);
                // Invoke still receives the original item, which is an instance of every base type
                // visited; for a static method the target is ignored.
                if (methodInfo != null)
                    return methodInfo.Invoke(item, args);
                else
                {
                    if (t.BaseType == null)
                        throw new MissingMethodException(string.Format("The method {1} was not found on type {0}", t.Name, name));
                    t = t.BaseType;
                }
            }
        }
    }
}
