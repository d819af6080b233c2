/*
 * Base class for one live connection. It owns two Rx subjects that expose received and sent
 * messages as read-only observables. Derived classes set MessageBus and WorkerTask and call the
 * connect, disconnect and incoming hooks. On connect it registers with the bus and runs the bus
 * filters in the background. Incoming messages pass the same filters before subscribers see them.
 */
using Microsoft.Extensions.Logging;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Models;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Implementation
{
    public abstract class MessageBusTransport 
        : IMessageBusTransport
    {
        /// <summary>
        /// The largest message a transport reads from its peer.
        /// </summary>
        protected const int MaxMessageSize = 16 * 1024 * 1024;

        private readonly ILogger Logger;
        protected readonly IMessageBusConverter MessagingConverter;

        protected readonly ISubject<IncomingMessage> IncomingMessagesSubject;
        protected readonly ISubject<OutgoingMessage> OutgoingMessagesSubject;

        public abstract Task DisconnectAsync(CancellationToken cancellationToken);
        public abstract Task SendMessageAsync(byte[] message, CancellationToken cancellationToken);

        public MessageBusTransport(ILoggerFactory logger, IMessageBusConverter converter)
        {
            Logger = logger.CreateLogger<MessageBusTransport>();
            MessagingConverter = converter;

            IncomingMessagesSubject = new Subject<IncomingMessage>();
            OutgoingMessagesSubject = new Subject<OutgoingMessage>();
        }

        public virtual bool IsConnected { get; set; }
        public virtual bool IsAuthenticated { get; set; }
        public virtual string RemoteHostName { get; set; }
        public virtual string RemoteInstance { get; set; }
        public virtual IReadOnlyDictionary<string, string> RemoteTopics { get; set; }

        protected Task WorkerTask { get; set; }
        protected MessageBusBase MessageBus { get; set; }

        /// <summary>
        /// WorkerTask must be set by the derived class before anyone waits on it.
        /// </summary>
        public async Task WaitUntilFinishedAsync()
        {
            await WorkerTask;
        }

        /// <summary>
        /// MessageBus must already be assigned, because both the registration and the filters read
        /// it.
        /// </summary>
        protected virtual Task OnConnectedAsync(CancellationToken cancellationToken)
        {
            MessageBus.AddTransport(this, cancellationToken);

            // The filters are not awaited, so the connect path returns at once while they may
            // still disconnect this transport.
            Task.Run(() => RunConnectionFiltersAsync(cancellationToken));

            return Task.CompletedTask;
        }

        protected virtual Task OnDisconnectedAsync(Exception ex, CancellationToken cancellationToken)
        {
            MessageBus.RemoveTransport(this);
            return Task.CompletedTask;
        }

        protected virtual async Task OnIncomingMessageAsync(IncomingMessage message, CancellationToken cancellationToken)
        {
            var filters = MessageBus.Filters;
            if (filters != null)
            {
                foreach (var filter in filters)
                {
                    // Filters run in list order. The first one that returns true consumes the
                    // message, and subscribers never see it.
                    if (await filter.ProcessIncomingMessageAsync(MessageBus, message, cancellationToken))
                        return;
                }
            }

            IncomingMessagesSubject.OnNext(message);
        }

        protected virtual async Task RunConnectionFiltersAsync(CancellationToken cancellationToken)
        {
            var filters = MessageBus.Filters;
            if (filters != null)
            {
                foreach (var filter in filters)
                {
                    // A single filter that returns false disconnects the transport and skips the
                    // remaining filters.
                    if (!await filter.ProcessTransportConnectedAsync(MessageBus, this, cancellationToken))
                    {
                        await DisconnectAsync(cancellationToken);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// AsObservable hides the subject, so outside code can subscribe but cannot publish.
        /// </summary>
        public IObservable<IncomingMessage> IncomingMessages => IncomingMessagesSubject.AsObservable();
        public IObservable<OutgoingMessage> OutgoingMessages => OutgoingMessagesSubject.AsObservable();
    }
}
