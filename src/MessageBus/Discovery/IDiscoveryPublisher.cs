namespace Platform.MessageBus.Discovery
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Publishes registration information to a Discovery service.
    /// </summary>
    public interface IDiscoveryPublisher
    {
        /// <summary>
        /// Adds the registration to the Discovery service.
        /// </summary>
        /// <param name="registration">The registration.</param>
        /// <param name="frequency">How often the adding happens.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task.</returns>
        Task AddRegistrationAsync(Registration registration, TimeSpan frequency, CancellationToken cancellationToken = default);
    }
}
