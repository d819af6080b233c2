/*
 * Accepts incoming WebSocket connections through HttpListener and starts a transport on the bus
 * for each one. ListenAsync keeps only the http and https prefixes and, if any remain, starts one
 * background loop. That loop rebuilds the listener after failures and stops only on cancellation,
 * which also tears the listener down through a registered callback. Plain HTTP requests get a 404
 * response.
 */
using Platform.Logging;
using Microsoft.Extensions.Logging;
using Platform.MessageBus.Abstract;
using System;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Implementation.Http
{
    public class MessageBusHttpListener : MessageBusTransportCollection, IMessageBusListener
    {
        private readonly ILogger Logger;
        private readonly IMessageBusFactory MessagingFactory;

        public MessageBusHttpListener(ILogger<MessageBusHttpListener> logger, IMessageBusConverter converter, IMessageBusFactory factory)
        {
            Logger = logger;
            MessagingFactory = factory;
        }

        public Task ListenAsync(MessageBusBase messageBus, string[] addresses, CancellationToken cancellationToken)
        {
            var endpoints = addresses.Where(a => a.StartsWith("http://") || a.StartsWith("https://"));
            // With no http or https prefixes, no loop starts and WorkerTask is not assigned.
            // Either way the method completes at once, because the loop runs on the thread pool.
            if (endpoints.Any()) WorkerTask = Task.Run(() => RunListenerAsync(messageBus, endpoints.ToArray(), cancellationToken));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each teardown step swallows its own exception, so a failure in Stop does not skip Close
        /// or Abort.
        /// </summary>
        private void TryCancelListener(HttpListener socket)
        {
            try { socket.Stop(); }
            catch { }
            try { socket.Close(); }
            catch { }
            try { socket.Abort(); }
            catch { }
        }

        private async Task RunListenerAsync(MessageBusBase messageBus, string[] endpoints, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Setup failures, such as Start on an unusable prefix, fall through to the
                    // outer catch. That catch pauses for 10 seconds and then builds a fresh
                    // listener.
                    using (var socket = new HttpListener())
                    {
                        // Cancelling stops the listener from another thread, which makes a pending
                        // GetContextAsync throw; the inner catch then sees the cancellation and
                        // returns.
                        using (cancellationToken.Register(() => TryCancelListener(socket)))
                        {
                            foreach (var e in endpoints) socket.Prefixes.Add(e);
                            socket.Start();
                            Logger.Information("Started listening on HTTP");

                            while (!cancellationToken.IsCancellationRequested)
                            {
                                try
                                {
                                    var context = await socket.GetContextAsync();
                                    if (!context.Request.IsWebSocketRequest)
                                    {
                                        context.Response.StatusCode = 404;
                                        context.Response.Close();
                                        continue;
                                    }

                                    var webSocketContext = await context.AcceptWebSocketAsync(null);
                                    Logger.Information($"Accepted incoming connection HTTP from {context.Request.RemoteEndPoint} to {context.Request.RawUrl}");
                                    // The transport's receive loop runs in the background, so
                                    // accepting resumes immediately. The same token cancels both
                                    // the listener and the transport.
                                    MessagingFactory.CreateTransport<MessageBusHttpTransport>().Start(messageBus, webSocketContext.WebSocket, cancellationToken);
                                }
                                catch (Exception e)
                                {
                                    // An exception caused by cancellation ends the loop without
                                    // being logged.
                                    if (cancellationToken.IsCancellationRequested) return;
                                    Logger.Error(e, "Failed listening on HTTP");
                                    // Any other accept or handshake error is logged, and after a
                                    // 10-second pause accepting resumes on the same listener.
                                    await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(10.0), cancellationToken));
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (cancellationToken.IsCancellationRequested) return;
                    Logger.Error(e, "Failed listening on HTTTP");
                    // Cancelling ends the retry wait at once; WhenAny does not rethrow it.
                    await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(10.0), cancellationToken));
                }
            }
        }
    }
}
