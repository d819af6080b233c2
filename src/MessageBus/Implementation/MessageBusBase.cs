/*
 * Implements the shared core of a message bus that sends messages out over a set of transports and
 * merges what they receive into single observable streams. Internal methods add, update and remove
 * transports under a lock, keep an AsyncManualResetEvent that records whether any transport is
 * connected, and raise Rx subjects after the lock is released. Commands, requests and responses
 * are built as Message objects, encoded to bytes by the converter, and sent either to every
 * transport or only to those whose remote hostname matches. A fresh GUID RequestId pairs each
 * request with its response, and a response header carrying an error type becomes a
 * MessageBusRemoteErrorException. Protected helpers wrap incoming handlers with trace logging,
 * optional timeouts and error responses.
 */
using Microsoft.Extensions.Logging;
using Platform.Extensions;
using Platform.Logging;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Models;
using Platform.Modules.Implementation;
using Platform.Services;
using Platform.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Implementation
{
    /// <summary>
    /// Base class for the messageBus
    /// </summary>
    public abstract class MessageBusBase : ModuleTask, IMessageBus
    {
        /// <summary>
        /// Logger with category MessageBusBase, used by the Process* helpers to log trace sections
        /// and warnings.
        /// </summary>
        readonly Microsoft.Extensions.Logging.ILogger Logger;

        //Subjects
        protected readonly IMessageBusFactory MessageBusFactory;
        protected readonly IMessageBusConverter MessageConverter;
        /// <summary>
        /// Carries messages from all transports as one stream, because AddTransport forwards each
        /// transport's IncomingMessages into it through OnIncomingMessage.
        /// </summary>
        protected readonly ISubject<IncomingMessage> IncomingMessagesSubject;
        /// <summary>
        /// Same as IncomingMessagesSubject, but fed by each transport's OutgoingMessages.
        /// </summary>
        protected readonly ISubject<OutgoingMessage> OutgoingMessagesSubject;
        protected readonly ISubject<IMessageBusTransport> TransportAddedSubject;
        protected readonly ISubject<IMessageBusTransport> TransportRemovedSubject;
        /// <summary>
        /// Guarded by locking on the list itself. Outside the add, update and remove methods it is
        /// read only through the Transports snapshot.
        /// </summary>
        protected readonly List<IMessageBusTransport> _Transports = new List<IMessageBusTransport>();
        /// <summary>
        /// Emits only on changes of connection state. AddTransport and UpdateTransport push true,
        /// and RemoveTransport pushes false.
        /// </summary>
        ISubject<bool> IsConnectedSubject = new Subject<bool>();

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="loggerFactory"></param>
        /// <param name="factory"></param>
        /// <param name="converter"></param>
        public MessageBusBase(Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, IMessageBusFactory factory, IMessageBusConverter converter) : base(loggerFactory, null)
        {
            Logger = loggerFactory.CreateLogger<MessageBusBase>();
            MessageBusFactory = factory;
            MessageConverter = converter;
            IncomingMessagesSubject = new Subject<IncomingMessage>();
            OutgoingMessagesSubject = new Subject<OutgoingMessage>();
            TransportAddedSubject = new Subject<IMessageBusTransport>();
            TransportRemovedSubject = new Subject<IMessageBusTransport>();
            // Starts unset, so code waiting on IsConnected blocks until a transport that reports
            // itself connected is added or updated.
            IsConnected = new AsyncManualResetEvent(false);
        }

        /// <summary>
        /// Get/Set the local hostname
        /// </summary>
        public virtual string LocalHostName { get; set; }
        public virtual string LocalInstance { get; set; }
        public IReadOnlyDictionary<string, string> LocalTopics { get; set; }
        public IReadOnlyList<IMessageBusFilter> Filters { get; set; }



        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it while transports are
        /// added or removed. A later change does not alter an array that has already been returned.
        /// </summary>
        public IMessageBusTransport[] Transports
        {
            get
            {
                lock (_Transports)
                {
                    return _Transports.ToArray();
                }
            }
        }
        public IObservable<IMessageBusTransport> TransportAdded => TransportAddedSubject.AsObservable();

        public IObservable<IMessageBusTransport> TransportRemoved => TransportRemovedSubject.AsObservable();

        public AsyncManualResetEvent IsConnected { get; }

        /// <summary>
        /// An observable for when the messagebus connection status changes
        /// Does not emit on initial status
        /// </summary>
        public IObservable<bool> IsConnectedObservable => IsConnectedSubject.AsObservable();

        /// <summary>
        /// Publishes a new transport. The list and connection state are changed under the lock. The
        /// subscriptions and notifications come after it, so observers run without holding the
        /// lock.
        /// </summary>
        internal void AddTransport(IMessageBusTransport transport, CancellationToken cancellationToken)
        {
            bool wasNotConnected = false;
            lock (_Transports)
            {
                _Transports.Add(transport);
                // The event is set if any transport in the list is connected, including ones added
                // earlier, not just the new one. The flag makes sure true is pushed only on an
                // unset-to-set change.
                if (_Transports.Any(t => t.IsConnected))
                {
                    if (!IsConnected.IsSet)
                    {
                        //Note: as of now I'm just setting true on any one tansport connected... ideally I would only 
                        //set true when all the transports are connected
                        wasNotConnected = true;
                    }
                }
                if (wasNotConnected)
                {
                    IsConnected.Set();
                }
            }
            // The transport's streams are hooked up before TransportAdded fires, so its messages
            // reach the merged streams by the time observers hear about it.
            transport.IncomingMessages.Subscribe(m => OnIncomingMessage(m));
            transport.OutgoingMessages.Subscribe(m => OnOutgoingMessage(m));
            TransportAddedSubject.OnNext(transport);

            if (wasNotConnected)
            {
                IsConnectedSubject.OnNext(true);
            }
        }

        /// <summary>
        /// Clears the connected state only when the last transport is removed. Removing one of two
        /// transports keeps IsConnected set, even if the one left is disconnected.
        /// </summary>
        internal void RemoveTransport(IMessageBusTransport transport)
        {
            bool wasConnected = false;
            lock (_Transports)
            {
                _Transports.Remove(transport);
                if ((_Transports.Count == 0) && (IsConnected.IsSet))
                {
                    wasConnected = true;
                }
                if (wasConnected)
                {
                    IsConnected.Reset();
                }
            }
            // Raised even when the transport was not in the list, because the return value of
            // Remove is not checked.
            TransportRemovedSubject.OnNext(transport);

            if (wasConnected)
            {
                IsConnectedSubject.OnNext(false);
            }
        }

        /// <summary>
        /// Intended for a transport whose connection state may have changed. It can only move the
        /// bus from not connected to connected. A transport that drops its connection does not
        /// reset IsConnected here.
        /// </summary>
        internal void UpdateTransport(IMessageBusTransport transport)
        {
            bool wasNotConnected = false;
            lock (_Transports)
            {
                if (IsConnected.IsSet != true)
                {
                    if (_Transports.Any(t => t.IsConnected))
                    {
                        wasNotConnected = true;
                    }
                }
                if (wasNotConnected)
                {
                    IsConnected.Set();
                }
            }
            if (wasNotConnected)
            {
                IsConnectedSubject.OnNext(true);
            }
        }



        public IObservable<IncomingMessage> IncomingMessages => IncomingMessagesSubject.AsObservable();
        public IObservable<OutgoingMessage> OutgoingMessages => OutgoingMessagesSubject.AsObservable();

        /// <summary>
        /// Derived classes can override this to inspect or filter messages. The base version
        /// forwards every message to the merged stream unchanged.
        /// </summary>
        protected virtual void OnIncomingMessage(IncomingMessage message)
        {
            IncomingMessagesSubject.OnNext(message);
        }

        protected virtual void OnOutgoingMessage(OutgoingMessage message)
        {
            OutgoingMessagesSubject.OnNext(message);
        }

        /// <summary>
        /// A null transport list makes SendMessageAsync send the command to every transport in the
        /// current snapshot.
        /// </summary>
        public async Task SendCommandAsync<T>(string topic, string subject, T content, CancellationToken cancellationToken)
        {
            var message = new Message<T>(topic, subject, content);
            await SendMessageAsync(null, message, cancellationToken);
        }
        public async Task SendCommandToAsync<T>(string hostname, string topic, string subject, T content, CancellationToken cancellationToken)
        {
            var message = new Message<T>(topic, subject, content);
            // Matching is done by IsEqualToAfterTrim on RemoteHostName. If no transport matches,
            // the sequence is empty and the send finishes at once without sending anything.
            var transports = Transports.Where(t => t.RemoteHostName.IsEqualToAfterTrim(hostname));
            await SendMessageAsync(transports, message, cancellationToken);
        }
        public async Task SendCommandAsync(string topic, string subject, CancellationToken cancellationToken)
        {
            var message = new Message(topic, subject);
            await SendMessageAsync(null, message, cancellationToken);
        }
        public async Task SendCommandToAsync(string hostname, string topic, string subject, CancellationToken cancellationToken)
        {
            var message = new Message(topic, subject);
            var transports = Transports.Where(t => t.RemoteHostName.IsEqualToAfterTrim(hostname));
            await SendMessageAsync(transports, message, cancellationToken);
        }


        public async Task SendRequestAsync(string topic, string subject, CancellationToken cancellationToken)
        {
            // Each request gets a new GUID RequestId. These fire-and-forget overloads do not wait
            // for a response, so any reply shows up only on IncomingMessages.
            var message = new Message(MessageType.Request, topic, subject, Guid.NewGuid().ToString());
            await SendMessageAsync(null, message, cancellationToken);
        }
        public async Task SendRequestAsync<T>(string topic, string subject, T content, CancellationToken cancellationToken)
        {
            var message = new Message<T>(MessageType.Request, topic, subject, Guid.NewGuid().ToString(), content);
            await SendMessageAsync(null, message, cancellationToken);
        }

        public async Task SendRequestToAsync(string hostname, string topic, string subject, CancellationToken cancellationToken)
        {
            var message = new Message(MessageType.Request, topic, subject, Guid.NewGuid().ToString());
            var transports = Transports.Where(t => t.RemoteHostName.IsEqualToAfterTrim(hostname));
            await SendMessageAsync(transports, message, cancellationToken);
        }
        public async Task SendRequestToAsync<T>(string hostname, string topic, string subject, T content, CancellationToken cancellationToken)
        {
            var message = new Message<T>(MessageType.Request, topic, subject, Guid.NewGuid().ToString(), content);
            var transports = Transports.Where(t => t.RemoteHostName.IsEqualToAfterTrim(hostname));
            await SendMessageAsync(transports, message, cancellationToken);
        }

        /// <summary>
        /// The response copies the request's topic, subject and RequestId so the requester's
        /// IsResponse filter can match it. It is sent only on the transport the request came in on.
        /// </summary>
        public async Task SendResponseAsync<T>(IncomingMessage request, T content, CancellationToken cancellationToken)
        {
            var message = new Message<T>(MessageType.Response, request.Message.Header.Topic, request.Message.Header.Subject, request.Message.Header.RequestId, content);
            await SendMessageAsync(new IMessageBusTransport[] { request.Transport }, message, cancellationToken);
        }

        public async Task SendResponseAsync(IncomingMessage request, CancellationToken cancellationToken)
        {
            var message = new Message(MessageType.Response, request.Message.Header.Topic, request.Message.Header.Subject, request.Message.Header.RequestId);
            await SendMessageAsync(new IMessageBusTransport[] { request.Transport }, message, cancellationToken);
        }

        /// <summary>
        /// Only the exception's message and short type name are sent, for example
        /// "InvalidOperationException", not the full type or stack trace. GetResponseAsync and
        /// GetResponseFromAsync turn a non-empty ErrorType back into an exception.
        /// </summary>
        public async Task SendErrorResponseAsync(IncomingMessage request, Exception ex, CancellationToken cancellationToken)
        {
            var message = new Message(MessageType.Response, request.Message.Header.Topic, request.Message.Header.Subject, request.Message.Header.RequestId);
            message.Header.ErrorMessage = ex.Message;
            message.Header.ErrorType = ex.GetType().Name;
            await SendMessageAsync(new IMessageBusTransport[] { request.Transport }, message, cancellationToken);
        }

        /// <summary>
        /// Broadcasts a request and returns the first incoming message on any transport whose
        /// header is a response to this RequestId.
        /// </summary>
        public async Task<IncomingMessage> GetResponseAsync<T>(string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Message<T>(MessageType.Request, topic, subject, Guid.NewGuid().ToString(), content);
            // Take(1) ends the stream after the first match. Timeout is then added on top, so it
            // limits how long the first matching response can take. Rx fails the stream with
            // TimeoutException when that time runs out.
            var observable = this.IncomingMessages.Where(m => m.IsResponse(request.Header.RequestId)).Take(1);
            if (timeout.HasValue)
            {
                observable = observable.Timeout(timeout.Value);
            }
            // The waiter is built before the request is sent, and it is disposed when the method
            // leaves, whether the method returns or throws.
            using (var waiter = new ObservableWaiter<IncomingMessage>(new IObservable<IncomingMessage>[] { observable }))
            {
                //Wait
                await SendMessageAsync(null, request, cancellationToken);
                var response = await waiter.WaitAsync(cancellationToken);
                // A response that carries an error type is raised as
                // MessageBusRemoteErrorException instead of being returned. For example, ErrorType
                // "TimeoutException" with its message becomes that exception with those two
                // strings.
                if (!string.IsNullOrEmpty(response?.Message?.Header?.ErrorType))
                {
                    throw new MessageBusRemoteErrorException(response?.Message?.Header?.ErrorType, response?.Message?.Header?.ErrorMessage);
                }
                return response;
            }
        }
        /// <summary>
        /// Like GetResponseAsync, but the request goes only to transports whose remote hostname
        /// matches, and replies are watched on those transports' own streams, not on the merged
        /// stream.
        /// </summary>
        public async Task<IncomingMessage> GetResponseFromAsync<T>(string hostname, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Message<T>(MessageType.Request, topic, subject, Guid.NewGuid().ToString(), content);
            // Transports returns one array, and this lazy query over it is enumerated twice, once
            // to build the observables and once to send. Both passes therefore see the same set of
            // transports.
            var transports = this.Transports.Where(t => t.RemoteHostName.IsEqualToAfterTrim(hostname));

            // One observable is built per matching transport, and only responses arriving on those
            // transports are considered; if no transport matches the hostname, nothing is sent and
            // the waiter is given only the timeout.
            var observables = transports.Select(t =>
            {
                var observable = t.IncomingMessages.Where(m => m.IsResponse(request.Header.RequestId));
                if (timeout.HasValue)
                {
                    // Here the timeout is applied before Take(1), so each transport's stream has
                    // its own timer that runs until that transport's first matching response.
                    observable = observable.Timeout(timeout.Value);
                }
                return observable.Take(1);
            }).ToArray();
            // Observable.Never never emits. With a timeout of 5 seconds and no matching host, the
            // wait fails with TimeoutException after 5 seconds instead of waiting on an empty set.
            // With no timeout, the observables array stays empty.
            if (timeout.HasValue && observables.Length == 0)
                observables = new[] { Observable.Never<IncomingMessage>().Timeout(timeout.Value) };

            using (var waiter = new ObservableWaiter<IncomingMessage>(observables))
            {
                //Wait
                await SendMessageAsync(transports, request, cancellationToken);
                var response = await waiter.WaitAsync(cancellationToken);
                if (!string.IsNullOrEmpty(response?.Message?.Header?.ErrorType))
                {
                    throw new MessageBusRemoteErrorException(response?.Message?.Header?.ErrorType, response?.Message?.Header?.ErrorMessage);
                }
                return response;
            }
        }


        /// <summary>
        /// Overload without content. Apart from that it matches the generic GetResponseAsync,
        /// including the RequestId matching, timeout handling and error conversion.
        /// </summary>
        public async Task<IncomingMessage> GetResponseAsync(string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Message(MessageType.Request, topic, subject, Guid.NewGuid().ToString());
            var observable = this.IncomingMessages.Where(m => m.IsResponse(request.Header.RequestId)).Take(1);
            if (timeout.HasValue)
            {
                observable = observable.Timeout(timeout.Value);
            }
            using (var waiter = new ObservableWaiter<IncomingMessage>(new IObservable<IncomingMessage>[] { observable }))
            {
                //Wait
                await SendMessageAsync(null, request, cancellationToken);
                var response = await waiter.WaitAsync(cancellationToken);
                if (!string.IsNullOrEmpty(response?.Message?.Header?.ErrorType))
                {
                    throw new MessageBusRemoteErrorException(response?.Message?.Header?.ErrorType, response?.Message?.Header?.ErrorMessage);
                }
                return response;
            }
        }
        /// <summary>
        /// Overload without content for a single host. The per-transport observables, the Never
        /// fallback and the error conversion match the generic version.
        /// </summary>
        public async Task<IncomingMessage> GetResponseFromAsync(string hostname, string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Message(MessageType.Request, topic, subject, Guid.NewGuid().ToString());
            var transports = this.Transports.Where(t => t.RemoteHostName.IsEqualToAfterTrim(hostname));
            var observables = transports.Select(t =>
            {
                var observable = t.IncomingMessages.Where(m => m.IsResponse(request.Header.RequestId)).Take(1);
                if (timeout.HasValue)
                {
                    observable = observable.Timeout(timeout.Value);
                }
                return observable;
            }).ToArray();
            if (timeout.HasValue && observables.Length == 0)
                observables = new[] { Observable.Never<IncomingMessage>().Timeout(timeout.Value) };
            using (var waiter = new ObservableWaiter<IncomingMessage>(observables))
            {
                //Wait
                await SendMessageAsync(transports, request, cancellationToken);
                var response = await waiter.WaitAsync(cancellationToken);
                if (!string.IsNullOrEmpty(response?.Message?.Header?.ErrorType))
                {
                    throw new MessageBusRemoteErrorException(response?.Message?.Header?.ErrorType, response?.Message?.Header?.ErrorMessage);
                }
                return response;
            }
        }



        /// <summary>
        /// Encodes the message to bytes once, so every target transport receives the same byte
        /// array.
        /// </summary>
        public async Task SendMessageAsync(IEnumerable<IMessageBusTransport> transports, Message message, CancellationToken cancellationToken)
        {
            var data = MessageConverter.EncodeMessage(message);
            await SendMessageAsync(transports, data, cancellationToken);
        }
        public async Task SendMessageAsync<T>(IEnumerable<IMessageBusTransport> transports, Message<T> message, CancellationToken cancellationToken)
        {
            var data = MessageConverter.EncodeMessage(message);
            await SendMessageAsync(transports, data, cancellationToken);
        }
        /// <summary>
        /// A null list means send to all transports in the current snapshot. The sends run in
        /// parallel through Task.WhenAll, so the task finishes when every transport has finished.
        /// If any send fails, the task faults, and the other sends are still awaited.
        /// </summary>
        public async Task SendMessageAsync(IEnumerable<IMessageBusTransport> transports, byte[] data, CancellationToken cancellationToken)
        {
            if (transports == null)
            {
                transports = this.Transports;
            }
            await Task.WhenAll(transports.Select(t => t.SendMessageAsync(data, cancellationToken)));
        }

        /// <summary>
        /// Runs an event handler inside a Trace logging section tagged with topic, subject, message
        /// type and RequestId. Any exception is logged as a warning and swallowed, so the caller
        /// never sees it and no reply is sent.
        /// </summary>
        protected void ProcessIncomingEvent(string topic, string subject, IncomingMessage msg, Action<IncomingMessage> processor)
        {
            var context = new LoggerContext("Topic", topic, "Subject", subject, "Type", msg.Message.Header.Type, "RequestId", msg.Message.Header.RequestId);
            try
            {
                using (new LoggerSection(Logger, LogLevel.Trace, "IncomingEvent", context))
                {
                    processor(msg);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(context, ex, "Incoming Event Failed");
            }
        }

        /// <summary>
        /// Synchronous command handler wrapper. It behaves like ProcessIncomingEvent, with failures
        /// logged as warnings and not passed on.
        /// </summary>
        protected void ProcessIncomingCommand(string topic, string subject, IncomingMessage msg, Action<IncomingMessage> processor)
        {
            var context = new LoggerContext("Topic", topic, "Subject", subject, "Type", msg.Message.Header.Type, "RequestId", msg.Message.Header.RequestId);
            try
            {
                using (new LoggerSection(Logger, LogLevel.Trace, "IncomingCommand", context))
                {
                    processor(msg);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(context, ex, "Incoming Command Failed");
            }
        }

        /// <summary>
        /// Async version of ProcessIncomingCommand. Awaiting the processor inside the try means
        /// faults from its task are also logged and swallowed.
        /// </summary>
        protected async Task ProcessIncomingCommandAsync(string topic, string subject, IncomingMessage msg, Func<IncomingMessage, Task> processor)
        {
            var context = new LoggerContext("Topic", topic, "Subject", subject, "Type", msg.Message.Header.Type, "RequestId", msg.Message.Header.RequestId);
            try
            {
                using (new LoggerSection(Logger, LogLevel.Trace, "IncomingCommandAsync", context))
                {
                    await processor(msg);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(context, ex, "Incoming Command Async Failed");
            }
        }

        /// <summary>
        /// Runs a request handler with a token that is cancelled either by the caller's token or by
        /// the optional timeout. On success nothing is sent here, so the processor must send its
        /// own response.
        /// </summary>
        protected void ProcessIncomingRequest(string topic, string subject, IncomingMessage msg, TimeSpan? timeout, CancellationToken cancellationToken, Action<IncomingMessage, CancellationToken> processor)
        {
            var context = new LoggerContext("Topic", topic, "Subject", subject, "Type", msg.Message.Header.Type, "RequestId", msg.Message.Header.RequestId);
            try
            {
                using (new LoggerSection(Logger, LogLevel.Trace, "IncomingRequest", context))
                {
                    // A null timeout becomes InfiniteTimeSpan, so the timer never fires. With 30
                    // seconds, the linked token is cancelled after 30 seconds, and the handler
                    // stops only if it checks that token.
                    using (var timeoutSource = new CancellationTokenSource(timeout ?? Timeout.InfiniteTimeSpan))
                    using (var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token))
                    {
                        processor(msg, source.Token);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the handler is reported back as an error response, including
                // a cancellation exception caused by the timeout. The original cancellationToken
                // is used because the linked source has already been disposed at this point.
                Logger.Warning(context, ex, "Incoming Request Failed");
                try
                {
                    // Blocks this thread until the error response has been sent. Any failure while
                    // sending it is discarded, so this method never throws.
                    SendErrorResponseAsync(msg, ex, cancellationToken).GetAwaiter().GetResult();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Async version of ProcessIncomingRequest. It uses the same linked timeout token and sends
        /// an error response on failure, but it awaits both the handler and the error send instead
        /// of blocking.
        /// </summary>
        protected async Task ProcessIncomingRequestAsync(string topic, string subject, IncomingMessage msg, TimeSpan? timeout, CancellationToken cancellationToken, Func<IncomingMessage, CancellationToken, Task> processor)
        {
            var context = new LoggerContext("Topic", topic, "Subject", subject, "Type", msg.Message.Header.Type, "RequestId", msg.Message.Header.RequestId);
            try
            {
                using (new LoggerSection(Logger, LogLevel.Trace, "IncomingRequestAsync", context))
                {
                    using (var timeoutSource = new CancellationTokenSource(timeout ?? Timeout.InfiniteTimeSpan))
                    using (var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token))
                    {
                        await processor(msg, source.Token);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(context, ex, "Incoming Request Async Failed");
                try
                {
                    // A failure to send the error response is swallowed by the empty catch, so the
                    // returned task still completes successfully.
                    await SendErrorResponseAsync(msg, ex, cancellationToken);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Sends args as a command to every transport, not as a request or response. Failures,
        /// including cancellation, are logged as warnings and swallowed, so awaiting this method
        /// never throws.
        /// </summary>
        protected async Task ProcessOutgoingEventAsync<T>(string topic, string subject, T args, CancellationToken cancellationToken)
        {
            var context = new LoggerContext("Topic", topic, "Subject", subject);
            try
            {
                using (new LoggerSection(Logger, LogLevel.Trace, "OutgoingCommandAsync", context))
                {
                    await SendCommandAsync(topic, subject, args, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(context, ex, "Outgoing Command Failed");
            }
        }
    }
}
