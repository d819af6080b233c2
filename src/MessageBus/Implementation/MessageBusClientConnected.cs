/*
 * Adds a connect handshake to the bus client and publishes connection state. Start runs the base
 * start, so the bus exists, then awaits ConnectAsync, publishes its result, sets IsConnected and
 * marks the handshake done. Stop clears that mark first, awaits DisconnectAsync, publishes its
 * result, resets IsConnected and only then runs the base stop. Server connect and disconnect
 * notifications are passed on only between a finished handshake and the start of stopping.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Obvs.Types;

using Platform.MessageBus.Abstract;
using Platform.MessageBus.Discovery;
using Platform.MessageBus.Models;
using Platform.Modules.Abstract;
using Platform.Tasks;

using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Implementation
{
    public abstract class MessageBusClientConnected<TSettings, TMessage> : MessageBusClient<TSettings, TMessage>, IMessageBusClient
        where TSettings : IMessageBusClientSettings
        where TMessage : class, IMessage
    {
        /// <summary>
        /// A plain subject, so subscribers only see states published after they subscribe.
        /// </summary>
        private readonly Subject<VersionEventArgs> IsConnectedSubject = new Subject<VersionEventArgs>();
        public IObservable<VersionEventArgs> IsConnectedObservable => IsConnectedSubject.AsObservable();

        /// <summary>
        /// Starts unset, so awaiting it blocks until the first successful ConnectAsync.
        /// </summary>
        public AsyncManualResetEvent IsConnected { get; } = new AsyncManualResetEvent(false);

        /// <summary>
        /// Gates OnServerConnected and OnServerDisconnected. It is true only after start completes
        /// and until stop begins.
        /// </summary>
        private bool _IsConnected = false;

        private readonly ILogger Logger;

        public MessageBusClientConnected(IOptionsMonitor<TSettings> settings, ILoggerFactory loggerFactory = null, IModuleHost host = null, IDiscoverySubscriber discovery = null) : base(settings, loggerFactory, host, discovery)
        {
            Logger = loggerFactory?.CreateLogger("Platform.MicroServices.Implementation.MicroServiceClientConnected");
        }

        protected virtual void OnServerConnected(VersionEventArgs version)
        {
            // Notifications that arrive during the handshake or shutdown are ignored.
            if (_IsConnected)
            {
                version.IsConnected = true;
                IsConnectedSubject.OnNext(version);
                IsConnected.Set();
            }
        }

        protected virtual void OnServerDisconnected(VersionEventArgs version)
        {
            if (_IsConnected)
            {
                version.IsConnected = false;
                IsConnectedSubject.OnNext(version);
                IsConnected.Reset();
            }
        }
        
        protected override async Task OnStartAsync(CancellationToken cancellationToken = default)
        {
            // The base start comes first because ConnectAsync needs the bus and the registered
            // messages.
            await base.OnStartAsync(cancellationToken);

            Logger?.LogDebug(new EventId(1, nameof(OnStartAsync)), "{0} Connecting to server ...", ServiceName);

            var args = new VersionEventArgs() { IsConnected = true, Name = Name, Version = Version };

            var result = await ConnectAsync(args, cancellationToken);

            Logger?.LogDebug(new EventId(2, nameof(OnStartAsync)), "{0} Connected to server {1} ...", ServiceName, result);

            // The state that is published is the object ConnectAsync returns, not the args that
            // were sent.
            IsConnectedSubject.OnNext(result);
            IsConnected.Set();

            // Set last, so server notifications raised while ConnectAsync is running do not
            // publish a second state.
            _IsConnected = true;
        }

        protected abstract Task<VersionEventArgs> ConnectAsync(VersionEventArgs args, CancellationToken cancellationToken = default);

        protected override async Task OnStopAsync()
        {
            // Cleared before disconnecting, so server notifications during shutdown are not
            // republished.
            _IsConnected = false;

            Logger?.LogDebug(new EventId(1, "OnCleanupAsync"), "{0} Disonnecting from server ...", ServiceName);

            var args = new VersionEventArgs() { IsConnected = false, Name = Name, Version = Version };

            var result = await DisconnectAsync(args);

            Logger?.LogDebug(new EventId(2, nameof(OnStartAsync)), "{0} Disconnected from server {1} ...", ServiceName, result);

            IsConnectedSubject.OnNext(result);
            IsConnected.Reset();

            // The base stop runs after DisconnectAsync, so the disconnect is sent before the base
            // shutdown.
            await base.OnStopAsync();
        }

        protected abstract Task<VersionEventArgs> DisconnectAsync(VersionEventArgs args, CancellationToken cancellationToken = default);
    }
}
