/*
 * Keeps a snapshot of the current options and, on each start, refreshes that snapshot, creates the
 * service bus and then lets subclasses register messages. Any later options change is logged and
 * calls Restart, so a new configuration takes effect through the next OnStartAsync rather than by
 * patching a running bus.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Obvs;
using Obvs.Types;

using Platform.Modules.Abstract;
using Platform.Modules.Implementation;

using System;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Implementation
{
    public abstract class MessageBusBase<TSettings, TMessage> : ModuleTask
        where TMessage : class, IMessage
    {
        private readonly ILogger Logger;

        protected readonly IModuleHost Host;

        protected readonly IOptionsMonitor<TSettings> Options;

        public string Version { get; set; }

        public string Name { get; set; }

        protected IServiceBus ServiceBus { get; set; }

        protected TSettings Settings { get; set; }

        protected abstract string ProtocolName { get; }

        protected abstract string DefaultServiceAddress { get; }

        protected abstract int DefaultServicePort { get; }

        public MessageBusBase(IOptionsMonitor<TSettings> settings, ILoggerFactory loggerFactory = null, IModuleHost host = null) : base(loggerFactory)
        {
            Logger = loggerFactory?.CreateLogger<MessageBusBase<TSettings, TMessage>>();
            Host = host;
            Options = settings;

            // Taken here so Settings is usable before the first start; OnStartAsync reads it
            // again.
            Settings = settings.CurrentValue;

            // Every options change, whatever its name, leads to Restart.
            settings.OnChange(OnSettingsChanged);
        }

        protected override async Task OnStartAsync(CancellationToken cancellationToken)
        {
            // Reread so a restart caused by an options change builds the bus from the new values.
            Settings = Options.CurrentValue;

            await CreateServiceBusAsync(cancellationToken);

            // Runs after CreateServiceBusAsync because message registrations subscribe to
            // ServiceBus, which is only set once the bus exists.
            await RegisterMessagesAsync(cancellationToken);
        }

        protected virtual void OnSettingsChanged(TSettings settings, string name)
        {
            Logger?.LogInformation(new EventId(1, nameof(OnSettingsChanged)), "{0} Task {1} Settings Changed", ServiceName, typeof(TSettings).Name);
            Restart();
        }

        /// <summary>
        /// The default registers nothing.
        /// </summary>
        protected virtual Task RegisterMessagesAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        protected abstract Task CreateServiceBusAsync(CancellationToken cancellationToken);
    }
}
