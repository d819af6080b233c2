/*
 * Describes one running service for discovery: who it is, how to reach it, and when it was first
 * and last seen. Apart from its settable properties, its only behaviour is Clone.
 */
namespace Platform.MessageBus.Discovery
{
    using System;

    public class Registration : ICloneable
    {
        public string ServiceProcess { get; set; }
        public string ServiceName { get; set; }
        public string ServiceInstance { get; set; }
        public string ServiceType { get; set; }
        public string ServiceAddress { get; set; }
        public string ServiceSettings { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateLastSeen { get; set; }

        object ICloneable.Clone() => Clone();

        /// <summary>
        /// Copies all eight properties one by one. Strings and DateTime values are immutable, so
        /// the copy shares no mutable state with the original.
        /// </summary>
        public Registration Clone() => new Registration
        {
            DateCreated = DateCreated,
            DateLastSeen = DateLastSeen,
            ServiceProcess = ServiceProcess,
            ServiceName = ServiceName,
            ServiceInstance = ServiceInstance,
            ServiceType = ServiceType,
            ServiceAddress = ServiceAddress,
            ServiceSettings = ServiceSettings
        };
    }
}
