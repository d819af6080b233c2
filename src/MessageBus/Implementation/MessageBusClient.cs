/*
 * Runs the client side of the bus. On start it reads the host name and instance from the current
 * options and resolves every registered connector. It then launches one background reconnect loop
 * per address group and keeps their combined task in Connections. A settings change triggers
 * Restart. Cleanup drains the transports before it waits for the loops.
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
    public class MessageBusClient<T>
        : MessageBusBase, IMessageBusClient
        where T : MessageBusClientSettings
    {
        private readonly ILogger Logger;
        protected readonly IOptionsMonitor<T> OptionsMonitor;
        protected IMessageBusConnector[] Connectors;
        protected Task Connections;

        public MessageBusClient(ILoggerFactory logger, IMessageBusFactory factory, IMessageBusConverter converter, IOptionsMonitor<T> settings)
            : base(logger, factory, converter)
        {
            OptionsMonitor = settings;
            Logger = logger.CreateLogger<MessageBusClient<T>>();
            // Any change to the monitored settings calls Restart.
            OptionsMonitor.OnChange((s, n) => Restart());

            Filters = new List<IMessageBusFilter>(MessageBusFactory.GetClientFilters());

            // This is one group with one address. Each inner array is a set of alternatives served
            // by a single reconnect loop.
            DefaultAddresses = new[] { new[] { "tcp://localhost:6000" } };
        }

        public virtual string Username { get; set; }
        public virtual string Password { get; set; }


        public virtual string[][] DefaultAddresses { get; set; }

        protected override async Task OnStartAsync(CancellationToken cancellationToken)
        {
            LocalHostName = OptionsMonitor.CurrentValue.HostName ??
                                Dns.GetHostName();
            LocalInstance = OptionsMonitor.CurrentValue.Instance;

            Connectors = MessageBusFactory.CreateConnectors().ToArray();

            // Configured addresses replace the defaults entirely. When both are null, the method
            // returns before it starts any loop or the base start.
            var addresses = (OptionsMonitor.CurrentValue.Addresses ?? DefaultAddresses);
            if (addresses == null)
                return;

            // The loops are not awaited here. Each one runs on the thread pool until the token is
            // canceled.
            Connections = Task.WhenAll(
                addresses.Select(group => Task.Run(() => ConnectAsync(group, cancellationToken)))
            );

            await base.OnStartAsync(cancellationToken);
        }

        protected override async Task OnCleanupAsync()
        {
            await base.OnCleanupAsync();
            // Connectors finish first, then live transports are disconnected and drained, and only
            // then are the reconnect loops awaited.
            await Task.WhenAll(Connectors.Select(l => l.WaitUntilFinishedAsync()));
            await Task.WhenAll(Transports.Select(t => t.DisconnectAsync(CancellationToken.None)));
            await Task.WhenAll(Transports.Select(t => t.WaitUntilFinishedAsync()));

            if (Connections != null)
                await Connections;
        }

        private async Task ConnectAsync(string[] group, CancellationToken cancellationToken)
        {
            while (true)
            {
                try
                {
                    // Pairs are tried address first, then connector. With addresses a and b and
                    // connectors c1 and c2, the order is a/c1, a/c2, b/c1, b/c2.
                    foreach (var item in group.SelectMany(g => Connectors.Select(c => new { Address = g, Connector = c })))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var result = await item.Connector.ConnectAsync(this, item.Address, cancellationToken);
                        // Null means this pair did not connect, so the next pair is tried.
                        if (result == null)
                            continue;

                        // The loop stays on this transport until its session ends. It then leaves
                        // the pair list, pauses, and retries from the first pair.
                        await result.WaitUntilFinishedAsync();
                        break;
                    }
                }
                catch (System.Exception)
                {
                    // Errors are swallowed and retried after the delay. Only cancellation ends the
                    // loop.
                    if (cancellationToken.IsCancellationRequested)
                        break;
                }

                try
                {
                    await Task.Delay(System.TimeSpan.FromSeconds(10), cancellationToken);
                }
                catch (System.Exception)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;
                }
            }
        }
    }
}
