/*
 * Holds the server's listen settings and resolves a timeout through a fallback chain.
 */
using Platform.Extensions;
using System;

namespace Platform.MessageBus.Implementation
{
    public class MessageBusServerSettings
    {
        public string[] Addresses { get; set; }
        public string HostName { get; set; }
        public string Instance { get; set; }
        public string Timeout { get; set; }

        /// <summary>
        /// An explicit argument wins, then Timeout, then "5s". Text equal to "none" after trimming
        /// returns null, and any other text goes to ToTimeSpan with a five-second second argument.
        /// </summary>
        public TimeSpan? GetTimeout(string timeout)
        {
            if (string.IsNullOrEmpty(timeout))
                timeout = Timeout;

            if (string.IsNullOrEmpty(timeout))
                timeout = "5s";

            if (timeout.IsEqualToAfterTrim("none"))
                return null;

            return timeout.ToTimeSpan(TimeSpan.FromSeconds(5));
        }
    }
}
