namespace Platform.MessageBus.Discovery
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Receives registration information from a Discovery service.
    /// </summary>
    public interface IDiscoverySubscriber
    {
        /// <summary>
        /// Gets the registrations with the given name.
        /// </summary>
        Task<IEnumerable<Registration>> GetRegistrationsAsync(string name, CancellationToken cancellationToken = default);

        /// <summary>
        /// Occurs when [registration changed].
        /// </summary>
        event EventHandler<RegistrationEventArgs> RegistrationChanged;

        /// <summary>
        /// Occurs when [registration created].
        /// </summary>
        event EventHandler<RegistrationEventArgs> RegistrationCreated;
    }
}
