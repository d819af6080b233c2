/*
 * Runs the server side of the bus. On start it fixes host identity from the options and resolves
 * every registered listener. It hands each listener the full address list and awaits all of them
 * before the base start. A settings change triggers Restart. Cleanup waits for the listeners, then
 * disconnects and drains every transport.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Platform.MessageBus.Abstract;
using Platform.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Implementation
{
    public class MessageBusServer<T>
        : MessageBusBase, IMessageBusServer
            where T:MessageBusServerSettings
    {
        private readonly ILogger Logger;
        private IMessageBusListener[] Listeners;
        protected readonly IOptionsMonitor<T> OptionsMonitor;

        public MessageBusServer(ILoggerFactory loggerFactory, IMessageBusFactory factory, IMessageBusConverter converter, IOptionsMonitor<T> serverSettings)
            : base(loggerFactory, factory, converter)
        {
            Logger = loggerFactory.CreateLogger<MessageBusServer<T>>();
            OptionsMonitor = serverSettings;
            OptionsMonitor.OnChange((s, n) => Restart());

            Filters = new List<IMessageBusFilter>(MessageBusFactory.GetServerFilters());
            // Used only when the settings give no addresses. Unlike the client, this is one flat
            // list shared by all listeners.
            DefaultAddresses = new[] { "tcp://+:6000" };
        }

        public virtual string[] DefaultAddresses { get; set; }

        protected override async Task OnStartAsync(CancellationToken cancellationToken)
        {
            LocalHostName = OptionsMonitor.CurrentValue.HostName ??
                                Dns.GetHostName();
            LocalInstance = OptionsMonitor.CurrentValue.Instance;

            Listeners = MessageBusFactory.CreateListeners().ToArray();

            var addresses = (OptionsMonitor.CurrentValue.Addresses ?? DefaultAddresses);

            // Each listener gets the same address array. A failing ListenAsync makes this await
            // throw before the base start runs.
            await Task.WhenAll(Listeners.Select(listener => listener.ListenAsync(this, addresses, cancellationToken)));
            await base.OnStartAsync(cancellationToken);
        }

        protected override async Task OnCleanupAsync()
        {
            await base.OnCleanupAsync();
            // Listeners are drained before transports are disconnected, so the disconnect sees the
            // full set of transports.
            await Task.WhenAll(Listeners.Select(l => l.WaitUntilFinishedAsync()));
            await Task.WhenAll(Transports.Select(t => t.DisconnectAsync(CancellationToken.None)));
            await Task.WhenAll(Transports.Select(t => t.WaitUntilFinishedAsync()));
        }
    }
}
