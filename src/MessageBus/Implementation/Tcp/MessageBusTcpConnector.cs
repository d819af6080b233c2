/*
 * Opens outgoing TCP connections for the bus. It resolves one address into endpoints and tries
 * each in order. It returns a started TCP transport for the first socket that connects, or null
 * when none does. The client's reconnect loop then moves to its next address or connector.
 */
using Microsoft.Extensions.Logging;
using Platform.Extensions;
using Platform.Logging;
using Platform.MessageBus.Abstract;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Implementation.Tcp
{
    public class MessageBusTcpConnector 
        : MessageBusTransportCollection, IMessageBusConnector
    {
        private readonly ILogger Logger;
        private readonly IMessageBusFactory MessagingFactory;

        public MessageBusTcpConnector(ILogger<MessageBusTcpConnector> logger, IMessageBusConverter converter, IMessageBusFactory messagingFactory)
        {
            Logger = logger;
            MessagingFactory = messagingFactory;
        }

        public async Task<IMessageBusTransport> ConnectAsync(MessageBusBase messageBus, string address, CancellationToken cancellationToken)
        {
            // The address is passed with "tcp" and 6000 to ToIPEndPointsAsync, which may yield
            // several endpoints.
            var endpoints = await new[] { address }.ToIPEndPointsAsync("tcp", 6000, cancellationToken);
            foreach (var endpoint in endpoints)
            {
                var connection = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                connection.SetKeepAlive(true, 30000, 10000);

                var context = new LoggerContext("RemoteEndpoint", endpoint);
                try
                {
                    using (new LoggerSection(Logger, LogLevel.Debug, "ConnectTcp", context))
                        await connection.ConnectAsync(endpoint, cancellationToken);
                }
                catch (System.Exception ex)
                {
                    // A failed endpoint is logged and its socket disposed before the next endpoint
                    // is tried.
                    Logger.Warning(context, ex, "Connecting outgoing TCP Failed");
                    connection.Dispose();
                    continue;
                }

                var transport = MessagingFactory.CreateTransport<MessageBusTcpTransport>();
                // The transport takes over the connected socket from here on.
                transport.Start(messageBus, connection, cancellationToken);
                return transport;
            }

            // Null tells the caller that no endpoint for this address accepted a connection.
            return null;
        }
    }
}
