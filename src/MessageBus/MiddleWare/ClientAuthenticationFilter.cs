/*
 * Runs the client side of the login handshake on the message bus. When a transport connects,
 * ProcessTransportConnectedAsync sends a Connection/Login request to that transport alone,
 * carrying the local host, instance, topics and the client's Username and Password. The server's
 * reply later arrives through ProcessIncomingMessageAsync, which copies the server's identity and
 * verdict onto the transport and hands it back to the bus with UpdateTransport. The constructor
 * registers both login content types with the converter under the same topic and subject. The bus
 * passed in must be both an Implementation.MessageBusBase and an IMessageBusClient, or the casts
 * throw InvalidCastException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Platform.Logging;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Models;


namespace Platform.MessageBus.MiddleWare
{
    public class ClientAuthenticationFilter : IMessageBusClientFilter
    {
        private const string Topic = "Connection";
        private const string Subject = "Login";


        private readonly ILogger      Logger;
        private readonly IMessageBusConverter MessageBusConverter;


        public ClientAuthenticationFilter( ILogger<ServerAuthenticationFilter> logger, IMessageBusConverter converter )
        {
            Logger           = logger;
            MessageBusConverter = converter;

            converter.AddMapping<LoginRequestContent>( Topic, Subject, MessageType.Request );
            converter.AddMapping<LoginResponseContent>( Topic, Subject, MessageType.Response );
        }


        public Task<bool> ProcessIncomingMessageAsync( IMessageBus bus, IncomingMessage message, CancellationToken cancellationToken )
        {
            // Only Connection/Login responses are taken: anything else returns false and is left
            // untouched, while a handled response returns true.
            if ( !message.Is(Topic,Subject,MessageType.Response) )
            {
                return Task.FromResult( false );
            }

            var incoming = (message.Message as Message<LoginResponseContent>);

            // IsConnected is set to true even when IsSuccess is false, so a refused client stays
            // connected but unauthenticated; the log line then says Anonymous instead of
            // Authorized.
            message.Transport.IsAuthenticated = incoming.Content.IsSuccess;
            message.Transport.RemoteHostName  = incoming.Content.HostName;
            message.Transport.RemoteInstance  = incoming.Content.Instance;
            message.Transport.RemoteTopics    = incoming.Content.Topics;
            message.Transport.IsConnected     = true;

            ( (Implementation.MessageBusBase)bus ).UpdateTransport( message.Transport );
            Logger.Information( $"Received {(incoming.Content.IsSuccess?"Authorized":"Anonymous")} Login Response from {incoming.Content.HostName}:{incoming.Content.Instance}:{( (IMessageBusClient)bus ).Username}" );

            return Task.FromResult( true );
        }

        public Task<bool> ProcessOutgoingMessageAsync( IMessageBus bus, OutgoingMessage message, CancellationToken cancellationToken )
        {
            return Task.FromResult( false );
        }

        public async Task<bool> ProcessTransportConnectedAsync( IMessageBus bus, IMessageBusTransport transport, CancellationToken cancellationToken )
        {
            var content = new LoginRequestContent
                {
                    HostName = bus.LocalHostName,
                    Instance = bus.LocalInstance,
                    Username = ( (IMessageBusClient)bus ).Username,
                    Password = ( (IMessageBusClient)bus ).Password,
                    Topics   = bus.LocalTopics,
                };

            Logger.Debug( $"Sending Login Request from {content.HostName}:{content.Instance}:{content.Username}" );

            // A fresh GUID becomes the request id, and the server filter copies that id into its
            // response.
            var login = new Message<LoginRequestContent>( MessageType.Request, Topic, Subject, Guid.NewGuid().ToString(), content );
            await bus.SendMessageAsync<LoginRequestContent>( new[] { transport }, login, cancellationToken );

            return true;
        }
    }
}
