/*
 * Holds the client's connection settings and resolves a timeout through a fallback chain.
 */
using Platform.Extensions;

namespace Platform.MessageBus.Implementation
{
    public class MessageBusClientSettings
    {
        public string[][] Addresses { get; set; }
        public string HostName { get; set; }
        public string Instance { get; set; }

        public string Timeout { get; set; }

        /// <summary>
        /// An explicit argument wins, then Timeout, then "6s". Text equal to "none" after trimming
        /// returns null. For example, GetTimeout(null) with Timeout "none" gives null.
        /// </summary>
        public System.TimeSpan? GetTimeout(string timeout)
        {
            if (string.IsNullOrEmpty(timeout))
                timeout = Timeout;

            if (string.IsNullOrEmpty(timeout))
                timeout = "6s";

            if (timeout.IsEqualToAfterTrim("none"))
                return null;

            return timeout.ToTimeSpan(System.TimeSpan.FromSeconds(5));
        }
    }
}
