/*
 * Listens for TCP connections on each resolved endpoint and starts a transport on the bus for
 * every accepted socket. ListenAsync resolves the addresses with a default port of 6000 and runs
 * one retrying loop per endpoint, combining them in WorkerTask. Each loop binds a fresh socket and
 * accepts connections until cancelled. After a failure it waits 10 seconds and tries again, and
 * cancelling disposes the socket through a registered callback.
 */
using Platform.Extensions;
using Platform.Logging;
using Microsoft.Extensions.Logging;
using Platform.MessageBus.Abstract;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Implementation.Tcp
{
    public class MessageBusTcpListener : MessageBusTransportCollection, IMessageBusListener
    {
        private readonly ILogger Logger;
        private readonly IMessageBusFactory MessagingFactory;

        public MessageBusTcpListener(ILogger<MessageBusTcpListener> logger, IMessageBusConverter converter, IMessageBusFactory factory)
        {
            Logger = logger;
            MessagingFactory = factory;
        }

        public async Task ListenAsync(MessageBusBase messageBus, string[] addresses, CancellationToken cancellationToken)
        {
            // Address resolution is awaited here, so its failures reach the caller of ListenAsync
            // rather than surfacing inside a loop.
            var endpoints = await addresses.ToIPEndPointsAsync("tcp", 6000, cancellationToken);
            // WorkerTask completes only after every endpoint loop has ended.
            WorkerTask = Task.WhenAll(endpoints.Select(e => Task.Run(() => RunListenerAsync(messageBus, e, cancellationToken))));
        }

        /// <summary>
        /// Disposing the socket makes a pending AcceptAsync throw, which lets the loop see the
        /// cancellation and return.
        /// </summary>
        private void TryCancelListener(Socket socket)
        {
            try { socket.Dispose(); }
            catch { }
        }

        private async Task RunListenerAsync(MessageBusBase messageBus, IPEndPoint endpoint, CancellationToken cancellationToken)
        {
            var loggerContext = new LoggerContext("ListenEndpoint", endpoint);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using (var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                    {
                        using (cancellationToken.Register(() => TryCancelListener(socket)))
                        {
                            socket.Bind(endpoint);
                            // The listen backlog allows up to 10 pending connections.
                            socket.Listen(10);
                            Logger.Information(loggerContext, "Started listening on TCP");

                            while (!cancellationToken.IsCancellationRequested)
                            {
                                try
                                {
                                    var connection = await socket.AcceptAsync(cancellationToken);
                                    connection.SetKeepAlive(true, 30000, 10000);
                                    Logger.Information(loggerContext, $"Accepted connection on TCP {connection.RemoteEndPoint}");

                                    // The transport's receive loop runs in the background, so
                                    // accepting resumes at once. The listener's token also cancels
                                    // the transport.
                                    MessagingFactory.CreateTransport<MessageBusTcpTransport>().Start(messageBus, connection, cancellationToken);
                                }
                                catch (Exception e)
                                {
                                    // An exception caused by cancellation ends the loop without
                                    // being logged.
                                    if (cancellationToken.IsCancellationRequested) return;
                                    Logger.Error(loggerContext, e, "Failed listening on TCP");
                                    // Any other accept error is logged and retried on the same
                                    // socket after 10 seconds.
                                    await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(10.0), cancellationToken));
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (cancellationToken.IsCancellationRequested) return;
                    Logger.Error(loggerContext, e, "Failed listening on TCP");
                    // Cancelling ends the retry wait at once; WhenAny does not rethrow it.
                    await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(10.0), cancellationToken));
                }
            }
        }
    }
}
