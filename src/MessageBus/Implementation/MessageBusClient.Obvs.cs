/*
 * Connects to a NetMQ service bus as a client, choosing the address from service discovery first,
 * then from settings, then from the subclass default. While running, it listens for discovery
 * registrations that match this service's type, name, host instance and host id. On such a match
 * it clears the discovered address and restarts, so the next start looks the address up again.
 * Subclasses subscribe to events with RegisterEvent and send commands or requests through the
 * created bus. Subscriptions and the bus are handed to AddDisposable, which ties their lifetime to
 * the task.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Obvs;
using Obvs.Configuration;
using Obvs.Logging.NetCore;
using Obvs.NetMQ.Configuration;
using Obvs.Serialization.Json.Configuration;
using Obvs.Types;

using Platform.MessageBus.Abstract;
using Platform.MessageBus.Discovery;
using Platform.Modules.Abstract;
using Platform.Uri;

using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Implementation
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060")]
    public abstract class MessageBusClient<TSettings, TMessage> : MessageBusBase<TSettings, TMessage>
            where TSettings : IMessageBusClientSettings
            where TMessage : class, IMessage
    {
        private readonly ILogger Logger;
        private readonly ILoggerFactory LoggerFactory;

        protected IDiscoverySubscriber Discovery { get; set; }

        protected string ServiceAddress { get; set; }
        
        /// <summary>
        /// A missing IsEnabled setting counts as enabled.
        /// </summary>
        protected override bool IsEnabled => Settings.IsEnabled ?? true;

        public MessageBusClient(IOptionsMonitor<TSettings> settings, ILoggerFactory loggerFactory = null, IModuleHost host = null, IDiscoverySubscriber discovery = null) : base(settings, loggerFactory, host)
        {
            LoggerFactory = loggerFactory;
            Logger = loggerFactory?.CreateLogger<MessageBusClient<TSettings, TMessage>>();
            Discovery = discovery;

            // The event handler is only attached once something subscribes. With no Discovery the
            // stream never fires. Events without a registration are dropped.
            RegistrationChangedObservable = Observable.FromEventPattern<RegistrationEventArgs>(addHandler => { if (Discovery != null) Discovery.RegistrationChanged += addHandler; }, removeHandler => { if (Discovery != null) Discovery.RegistrationChanged -= removeHandler; })
                .Select(e => e.EventArgs.Registration)
                .Where(r => r != null);

            RegistrationCreatedObservable = Observable.FromEventPattern<RegistrationEventArgs>(addHandler => { if (Discovery != null) Discovery.RegistrationCreated += addHandler; }, removeHandler => { if (Discovery != null) Discovery.RegistrationCreated -= removeHandler; })
                .Select(e => e.EventArgs.Registration)
                .Where(r => r != null);

            // Name stays null when no host is given.
            Name = Host?.Name;
            Version = "1.0";
        }

        private readonly IObservable<Registration> RegistrationChangedObservable;
        private readonly IObservable<Registration> RegistrationCreatedObservable;

        protected override async Task OnStartAsync(CancellationToken cancellationToken)
        {
            // eg: event based, resets the instance if the address changes
            AddDisposable(RegistrationChangedObservable.Subscribe(r => { OnRegistrationChanged(r, cancellationToken); }));

            // A newly created registration goes through the same match and restart path as a
            // changed one.
            AddDisposable(RegistrationCreatedObservable.Subscribe(r => { OnRegistrationChanged(r, cancellationToken); }));

            // Subscribing before the base start means registrations that arrive while the bus is
            // being built are not lost.
            await base.OnStartAsync(cancellationToken);
        }

        private void OnRegistrationChanged(Registration registration, CancellationToken cancellation)
        {
            // Every part must match, or the event is ignored. The type must be exactly "NetMQ".
            // Name, instance and process are compared after ToLower, with null treated as empty.
            // For example, "Orders" matches a ServiceName of "orders", and a registration without
            // an instance matches a host that has none.
            if (registration.ServiceType != "NetMQ" || (registration.ServiceName?.ToLower() ?? "") != (ServiceName?.ToLower() ?? "") || (registration.ServiceInstance?.ToLower() ?? "") != (Host?.Instance?.ToLower() ?? "") || (registration.ServiceProcess?.ToLower() ?? "") != (Host?.Id?.ToLower() ?? ""))
                return;

            Logger?.LogInformation(new EventId(1, nameof(OnRegistrationChanged)), "{0} Task Registration Changed", ServiceName);
            // Clearing the address makes RunDiscoveryAsync query discovery again during the
            // restart instead of reusing the old address.
            ServiceAddress = null;

            Restart();
        }

        protected async Task RunDiscoveryAsync()
        {
            // eg, if no static address is exported, try to discover a service based on the existing registrations
            if (Discovery != null && ServiceAddress == null)
            {
                try
                {
                    // Picks the NetMQ registration that was seen most recently. If none exists,
                    // ServiceAddress stays null and CreateServiceBusAsync falls back to settings.
                    var registration = (await Discovery.GetRegistrationsAsync(ServiceName)).OrderByDescending(r => r.DateLastSeen).FirstOrDefault(s => s.ServiceType == "NetMQ");

                    if (registration != null)
                        ServiceAddress = registration.ServiceAddress;
                }
                catch (Exception ex)
                {
                    // A failed lookup is logged and not rethrown, so startup continues with the
                    // settings or default address.
                    Logger?.LogWarning(new EventId(1, "RunDiscovery"), ex, "{0} Service Discovery Failed", ServiceName);
                    return;
                }
            }
        }

        protected override async Task CreateServiceBusAsync(CancellationToken cancellationToken)
        {
            await RunDiscoveryAsync();

            var discoveryAddress = ServiceAddress;
            // Precedence is the discovered address, then Settings.ServiceAddress, then
            // DefaultServiceAddress.
            var address = (NetUri)(discoveryAddress ?? Settings.ServiceAddress ?? DefaultServiceAddress);

            // An address with port 5555 gives port 5555. An address without a port gets
            // DefaultServicePort.
            int port = address.Authority.Host.Port ?? DefaultServicePort;

            // The port is removed from the address because it is passed separately through OnPort.
            address.Authority.Host.Port = null;

            Logger?.LogInformation(new EventId(1, nameof(CreateServiceBusAsync)), "{0} Create Service Bus at {1}:{2}",ServiceName, address, port);

            // Only message types declared in TMessage's assembly are handled by the bus, through
            // the filter below.
            var assembly = typeof(TMessage).Assembly;

            ServiceBus =
                Obvs.ServiceBus.Configure()
                     .WithNetMqEndpoints<TMessage>()
                     .Named(ProtocolName)
                     .BindToAddress((string)address)
                     .OnPort(port)
                     .SerializedAsJson()
                     .FilterMessageTypeAssemblies(a => a == assembly)
                     .AsClient()
                     .UsingNetCoreLogging(LoggerFactory)
                     .Create();

            // The bus is disposed with the task's other disposables.
            AddDisposable(ServiceBus as IDisposable);
        }

        public void RegisterEvent<TEvent>(Action<TEvent> handler, CancellationToken cancellationToken)
        {
            // Call this after the bus exists, for example from RegisterMessagesAsync. Before then
            // ServiceBus is null and nothing is subscribed. Handlers run on the default scheduler.
            AddDisposable(ServiceBus?.Events.OfType<TEvent>().ObserveOn(Scheduler.Default).Subscribe(handler));
        }

        /// <summary>
        /// The same cancellationToken is passed to every handler call.
        /// </summary>
        public void RegisterEvent<TEvent>(Func<TEvent, CancellationToken, Task> handler, CancellationToken cancellationToken)
        {
            // Concat runs async handlers one at a time in arrival order; the next event waits for
            // the previous task to finish. A handler's failure is logged and ends only that event.
            AddDisposable(ServiceBus?.Events.OfType<TEvent>().Select(o => Observable.FromAsync(() => handler(o, cancellationToken)).Catch((Exception ex) => { Logger?.LogWarning(new EventId(1, nameof(RegisterEvent)), ex, "{0} Event Handler Failed", ServiceName); return Observable.Empty<Unit>(); })).Concat().ObserveOn(Scheduler.Default).Subscribe());
        }

        protected Task SendCommandAsync(ICommand command)
        {
            // Commands are rejected until CreateServiceBusAsync has set the bus.
            if (ServiceBus == null)
                throw new InvalidOperationException(String.Format("{0} Service client is not connected", ServiceName));

            return ServiceBus.SendAsync(command);
        }

        protected Task<TResponse> GetResponseAsync<TResponse>(IRequest request, CancellationToken cancellationToken = default) where TResponse : IResponse, TMessage // we use a subset of MessageBus messages for dynamic / plug-in services
        {
            if (ServiceBus == null)
                throw new InvalidOperationException(String.Format("{0} Service client is not connected", ServiceName));

            // Waits at most 10 seconds for the first response of type TResponse. After that,
            // Timeout fails the task with a timeout error. A stream that ends without a response
            // gives default. The token can cancel the wait.
            return ServiceBus.GetResponse<TResponse>(request).Timeout(TimeSpan.FromSeconds(10)).FirstOrDefaultAsync().ToTask(cancellationToken);
        }
    }
}
