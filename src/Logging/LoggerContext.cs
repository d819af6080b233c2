using System.Collections.Generic;

namespace Platform.Logging
{
    /// <summary>
    /// Generic implementation of a logger context.
    /// </summary>
    /// <seealso cref="Dictionary{String, Object}" />
    /// <seealso cref="ILoggerContext" />
    public class LoggerContext : Dictionary<string, object>, ILoggerContext
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LoggerContext" /> class.
        /// </summary>
        public LoggerContext()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggerContext" /> class.
        /// </summary>
        /// <param name="other">The other.</param>
        public LoggerContext(ILoggerContext other)
        {
            // A null source gives an empty context, so callers can copy a context that may be
            // absent.
            if (other == null) return;

            foreach (KeyValuePair<string, object> kvp in other)
            {
                // The indexer is used so a repeated key overwrites the earlier value rather than
                // throwing.
                this[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggerContext" /> class.
        /// </summary>
        /// <param name="arguments">The initial key/value pair arguments, as Name, Value, ...</param>
        public LoggerContext(params object[] arguments)
        {
            // Arguments are read as name/value pairs; with an odd count the last name has no value
            // and is ignored. Example: five arguments give two entries.
            for (int i=0; i<(arguments.Length/2); i++)
            {
                // Each name is turned into its string form for the key, so a null name throws,
                // while a null value is kept.
                this[arguments[i*2].ToString()] = arguments[(i*2)+1];
            }
        }
    }
}
