/*
 * Message bus server built on Obvs over NetMQ. Starting runs the base start and then publishes a
 * discovery registration. That registration's address comes from the endpoint that
 * CreateServiceBusAsync resolves. Derived servers subscribe handlers with RegisterCommand and
 * RegisterRequest, and they reply or broadcast through SendResponseAsync and RaiseEventAsync. All
 * of these act on ServiceBus, so they depend on CreateServiceBusAsync having run first.
 */
namespace Platform.MessageBus.Implementation
{
    using System;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using global::Microsoft.Extensions.Logging;
    using global::Microsoft.Extensions.Options;
    using global::Platform.Uri;
    using Obvs;
    using Obvs.Configuration;
    using Obvs.Logging.NetCore;
    using Obvs.NetMQ.Configuration;
    using Obvs.Serialization.Json.Configuration;
    using Obvs.Types;
    using Platform.Modules.Abstract;
    using Platform.MessageBus.Discovery;
    using Abstract;
    using global::Microsoft.Extensions.DependencyInjection;

    public abstract class MessageBusServer<TSettings, TMessage> : MessageBusBase<TSettings, TMessage>
        where TSettings : IMessageBusServerSettings
        where TMessage : class, IMessage
    {
        /// <summary>
        /// When this is null, no registration is published.
        /// </summary>
        protected IDiscoveryPublisher Discovery { get; set; }
        

        private readonly ILoggerFactory LoggerFactory;
        private readonly ILogger Logger;
        /// <summary>
        /// Resolved endpoint including its port. It is set only in CreateServiceBusAsync and is
        /// advertised by StartRegistrationAsync.
        /// </summary>
        private NetUri _Endpoint;

        public MessageBusServer(
            IOptionsMonitor<TSettings> settings, 
            ILoggerFactory loggerFactory = null, 
            IModuleHost host = null, 
            IDiscoveryPublisher discovery = null) 
            : base(settings, loggerFactory, host)
        {
            LoggerFactory = loggerFactory;
            // This is null when no factory is given, which is why every log call below uses ?.
            Logger = loggerFactory?.CreateLogger<MessageBusServer<TSettings, TMessage>>();
            Discovery = discovery;
            // The machine name is the default service name and becomes the registration's
            // ServiceName.
            Name = Environment.MachineName;
            Version = "1.0";
        }

        /// <summary>
        /// An unset IsEnabled setting counts as enabled.
        /// </summary>
        protected override bool IsEnabled => Settings.IsEnabled ?? true;

        protected override async Task OnStartAsync(CancellationToken cancellationToken)
        {
            await base.OnStartAsync(cancellationToken);
            // Runs only after the base start completes; if that start throws, nothing is
            // registered.
            await StartRegistrationAsync(cancellationToken);
        }

        protected async Task StartRegistrationAsync(CancellationToken cancellationToken = default)
        {
            if (Discovery != null)
            {
                var registration = new Registration
                {
                    ServiceName = Name,
                    ServiceInstance = Host?.Instance,
                    ServiceProcess = Host?.Id,
                    ServiceType = "NetMQ",
                    ServiceAddress = (string)_Endpoint
                };
                // Without a configured RegistrationInterval, the registration is re-added every 30
                // minutes.
                await Discovery.AddRegistrationAsync(registration, Settings.RegistrationInterval ?? TimeSpan.FromMinutes(30), cancellationToken);
            }
        }

        protected override Task CreateServiceBusAsync(CancellationToken cancellationToken)
        {
            // Falls back to DefaultServiceAddress when no address is configured.
            _Endpoint = (NetUri)(Settings.ServiceAddress ?? DefaultServiceAddress);
            // A second NetUri is built from the endpoint's string and then has its port cleared.
            // The port is passed separately to OnPort, and BindToAddress takes the address alone.
            var uri = (NetUri)(string)_Endpoint;
            uri.Authority.Host.Port = null;
            // Example: a configured address with port 5555 binds to 5555. An address without a
            // port gets DefaultServicePort, which is also written back into _Endpoint so the
            // registration advertises it.
            var port = _Endpoint.Authority.Host.Port ?? DefaultServicePort;
            _Endpoint.Authority.Host.Port = port;

            Logger?.LogInformation(new EventId(1, nameof(CreateServiceBusAsync)), "{0} Create Service Bus at {1}", ServiceName, _Endpoint);

            // The filter below makes the bus consider only message types from TMessage's assembly.
            var assembly = typeof(TMessage).Assembly;

            ServiceBus = Obvs.ServiceBus
                .Configure()
                .WithNetMqEndpoints<TMessage>()
                .Named(ProtocolName)
                .BindToAddress((string)uri)
                .OnPort(port)
                .SerializedAsJson()
                .FilterMessageTypeAssemblies(a => a == assembly)
                .AsServer()
                .UsingNetCoreLogging(LoggerFactory)
                .Create();
            // The bus is released along with the server's other disposables.
            AddDisposable(ServiceBus as IDisposable);
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// The token is captured once and passed to every handler call; it does not end the
        /// subscription.
        /// </summary>
        protected void RegisterCommand<TCommand>(Func<TCommand, CancellationToken, Task> command, CancellationToken cancellationToken = default)
        {
            // Concat runs the async handlers one at a time in arrival order, so a slow command
            // delays the ones after it. A handler's failure is logged and ends only that command.
            var subscription = ServiceBus?.Commands
                .OfType<TCommand>()
                .Select(o => Observable.FromAsync(() => command(o, cancellationToken)).Catch((Exception ex) => { Logger?.LogWarning(new EventId(1, nameof(RegisterCommand)), ex, "{0} Command Handler Failed", ServiceName); return Observable.Empty<System.Reactive.Unit>(); }))
                .Concat()
                .ObserveOn(Scheduler.Default)
                .Subscribe();
            AddDisposable(subscription);
        }
        
        protected void RegisterCommand<TCommand>(Action<TCommand> command, CancellationToken cancellationToken = default)
        {
            // Synchronous handlers receive commands on the default scheduler, without the Catch
            // used by the async overload. If ServiceBus is null, no subscription is made.
            var subscription = ServiceBus?.Commands
                .OfType<TCommand>()
                .ObserveOn(Scheduler.Default)
                .Subscribe(command);
            AddDisposable(subscription);
        }

        /// <summary>
        /// Async request handlers are serialized, and their failures logged, the same way as
        /// commands.
        /// </summary>
        protected void RegisterRequest<TRequest>(Func<TRequest, CancellationToken, Task> request, CancellationToken cancellationToken = default)
        {
            // Uses the same pipeline as the async RegisterCommand, but over incoming requests.
            var subscription = ServiceBus?.Requests
                .OfType<TRequest>()
                .Select(o => Observable.FromAsync(() => request(o, cancellationToken)).Catch((Exception ex) => { Logger?.LogWarning(new EventId(1, nameof(RegisterRequest)), ex, "{0} Request Handler Failed", ServiceName); return Observable.Empty<System.Reactive.Unit>(); }))
                .Concat()
                .ObserveOn(Scheduler.Default)
                .Subscribe();
            AddDisposable(subscription);
        }

        protected void RegisterRequest<TRequest>(Action<TRequest> request, CancellationToken cancellationToken = default)
        {
            // Requests reach the action on the default scheduler; the handler replies through
            // SendResponseAsync.
            var subscription = ServiceBus?.Requests
                .OfType<TRequest>()
                .ObserveOn(Scheduler.Default)
                .Subscribe(request);
            AddDisposable(subscription);
        }

        /// <summary>
        /// Returns null rather than a task when no bus exists.
        /// </summary>
        protected Task RaiseEventAsync(IEvent @event) => ServiceBus?.PublishAsync(@event);

        /// <summary>
        /// Replies to the given request, or returns null when no bus exists.
        /// </summary>
        protected Task SendResponseAsync(IRequest request, IResponse response) => ServiceBus?.ReplyAsync(request, response);
    }
}
