using Platform.Logging;
using Microsoft.Extensions.Logging;
using Platform.MessageBus.Abstract;
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Implementation.Http
{
    public class MessageBusHttpConnector : MessageBusTransportCollection, IMessageBusConnector
    {
        private readonly ILogger Logger;
        private readonly IMessageBusFactory MessagingFactory;

        public MessageBusHttpConnector(ILogger<MessageBusHttpConnector> logger, IMessageBusConverter converter, IMessageBusFactory messagingFactory)
        {
            Logger = logger;
            MessagingFactory = messagingFactory;
        }

        public async Task<IMessageBusTransport> ConnectAsync(MessageBusBase messageBus, string address, CancellationToken cancellationToken)
        {
            // Connect outgoing connection
            if (!address.StartsWith("http://") && !address.StartsWith("https://")) return null;

            // The socket is created before the try so that the catch can dispose it when the
            // connect fails.
            var connection = new ClientWebSocket();
            try
            {
                Logger.Debug($"Connecting outgoing HTTP to {address}");
                // The WebSocket client wants ws:// (wss:// for https://).
                await connection.ConnectAsync(new Uri("ws" + address.Substring("http".Length)), cancellationToken);
            }
            catch (Exception e)
            {
                Logger.Warning(e, $"Failed Connecting outgoing HTTP to {address}");
                connection.Dispose();
                return null;
            }

            Logger.Information($"Connected outgoing HTTP to {address}");
            // The transport is created only after the socket is open. Start runs the receive loop
            // in the background, so this method returns without waiting for any message.
            var transport = MessagingFactory.CreateTransport<MessageBusHttpTransport>();
            transport.Start(messageBus, connection, cancellationToken);
            return transport;
        }
    }
}
