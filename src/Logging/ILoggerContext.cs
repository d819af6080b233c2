using System.Collections.Generic;

namespace Platform.Logging
{
    /// <summary>
    /// A logger context: key/value pairs written as a "[key=value] " prefix ahead of a message.
    /// </summary>
    public interface ILoggerContext : IDictionary<string, object>
    {
    }
}
