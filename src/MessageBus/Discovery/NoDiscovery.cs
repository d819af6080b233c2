/*
 * Null implementation of both discovery roles, registered as singletons by UseNoDiscovery.
 * Publishing does nothing and lookups find nothing, so callers need no null checks.
 */
namespace Platform.MessageBus.Discovery
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// A discovery mechanism that does nothing.
    /// </summary>
    public class NoDiscovery : IDiscoveryPublisher, IDiscoverySubscriber
    {
#pragma warning disable CS0067
        public event EventHandler<RegistrationEventArgs> RegistrationCreated;
        public event EventHandler<RegistrationEventArgs> RegistrationChanged;
#pragma warning restore CS0067

        /// <summary>
        /// Completes at once and ignores the registration and the frequency.
        /// </summary>
        public Task AddRegistrationAsync(Registration registration, TimeSpan frequency, CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }

        public Task<IEnumerable<Registration>> GetRegistrationsAsync(string name, CancellationToken cancellationToken = default)
        {
            // Returns an empty sequence, never null, for every name.
            return Task.FromResult((IEnumerable<Registration>)Array.Empty<Registration>());
        }
    }
}
