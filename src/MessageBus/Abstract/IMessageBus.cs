/*
 * Declares the bus surface: the local identity and topic map, the filters, the live transport set
 * with streams for added and removed transports, the connection state, a stream of incoming
 * messages, and the send operations. Each send family comes as a pair, one without and one with a
 * typed content argument, and the To and From variants add a hostname parameter. Only the
 * GetResponse methods return an IncomingMessage, and only they take an optional timeout. The
 * SendMessageAsync overloads take an explicit set of transports together with a Message, a
 * Message<T> or raw bytes.
 */
using Platform.Tasks;
using Platform.MessageBus.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace Platform.MessageBus.Abstract
{
    public interface IMessageBus
    {
        String LocalHostName { get; set; }
        String LocalInstance { get; set; }
        IReadOnlyDictionary<string, string> LocalTopics { get; }
        IReadOnlyList<IMessageBusFilter> Filters { get; }
        IObservable<IMessageBusTransport> TransportAdded { get; }
        IObservable<IMessageBusTransport> TransportRemoved { get; }
        IMessageBusTransport[] Transports { get; }
        /// <summary>
        /// Connection state is exposed twice: as an awaitable reset event and as an observable of
        /// bool values.
        /// </summary>
        AsyncManualResetEvent IsConnected { get; }
        IObservable<bool> IsConnectedObservable { get; }
        IObservable<IncomingMessage> IncomingMessages { get; }
        Task SendCommandAsync(string topic, string subject, CancellationToken cancellationToken);
        Task SendCommandAsync<T>(string topic, string subject, T content, CancellationToken cancellationToken);
        Task SendCommandToAsync(string hostname, string topic, string subject, CancellationToken cancellationToken);
        Task SendCommandToAsync<T>(string hostname, string topic, string subject, T content, CancellationToken cancellationToken);
        Task SendRequestAsync(string topic, string subject, CancellationToken cancellationToken);
        Task SendRequestAsync<T>(string topic, string subject, T content, CancellationToken cancellationToken);
        Task SendRequestToAsync(string hostname, string topic, string subject, CancellationToken cancellationToken);
        Task SendRequestToAsync<T>(string hostname, string topic, string subject, T content, CancellationToken cancellationToken);
        /// <summary>
        /// A response is addressed by the IncomingMessage it answers, not by a topic and subject.
        /// </summary>
        Task SendResponseAsync(IncomingMessage request, CancellationToken cancellationToken);
        Task SendResponseAsync<T>(IncomingMessage request, T content, CancellationToken cancellationToken);
        Task<IncomingMessage> GetResponseAsync(string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<IncomingMessage> GetResponseAsync<T>(string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<IncomingMessage> GetResponseFromAsync(string hostname, string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<IncomingMessage> GetResponseFromAsync<T>(string hostname, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken);
        /// <summary>
        /// These overloads skip topic addressing because the caller picks the transports; the
        /// byte[] form takes the payload as raw bytes.
        /// </summary>
        Task SendMessageAsync<T>(IEnumerable<IMessageBusTransport> transports, Message<T> message, CancellationToken cancellationToken);
        Task SendMessageAsync(IEnumerable<IMessageBusTransport> transports, Message message, CancellationToken cancellationToken);
        Task SendMessageAsync(IEnumerable<IMessageBusTransport> transports, byte[] data, CancellationToken cancellationToken);
    }
}
