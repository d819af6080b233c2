/*
 * Answers login requests on the server side of the message bus. ProcessIncomingMessageAsync takes
 * only Connection/Login requests. It records the client's host, instance and topics on the
 * receiving transport and updates the bus with that transport. It then replies on the same
 * transport with the server's own identity and the outcome. Outgoing messages are never claimed,
 * and connecting a transport only returns true.
 */
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Platform.Logging;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Models;


namespace Platform.MessageBus.MiddleWare
{
    public class ServerAuthenticationFilter : IMessageBusServerFilter
    {
        private const string Topic = "Connection";
        private const string Subject = "Login";


        private readonly ILogger      Logger;
        private readonly IMessageBusConverter MessageBusConverter;


        public ServerAuthenticationFilter( ILogger<ServerAuthenticationFilter> logger, IMessageBusConverter converter )
        {
            Logger           = logger;
            MessageBusConverter = converter;

            converter.AddMapping<LoginRequestContent>( Topic, Subject, MessageType.Request );
            converter.AddMapping<LoginResponseContent>( Topic, Subject, MessageType.Response );
        }


        public async Task<bool> ProcessIncomingMessageAsync( IMessageBus bus, IncomingMessage incoming, CancellationToken cancellationToken )
        {
            // The three-argument Is matches Type Request only, so the client's Response with the
            // same topic and subject is not handled here.
            if ( !incoming.Is(Topic,Subject,MessageType.Request) ) return false;

            try
            {
                var request = (incoming.Message as Message<LoginRequestContent>);

                // Success rests on Username alone: a null or empty name gives IsAuthenticated
                // false, yet the transport is still marked connected and a reply with IsSuccess
                // false is sent.
                var isSuccess = true;
                if ( string.IsNullOrEmpty( request.Content.Username ) )
                {
                    isSuccess = false;
                }

                incoming.Transport.IsAuthenticated = isSuccess;
                incoming.Transport.RemoteHostName = request.Content.HostName;
                incoming.Transport.RemoteInstance = request.Content.Instance;
                incoming.Transport.RemoteTopics = request.Content.Topics;
                incoming.Transport.IsConnected = true;
                ( (Implementation.MessageBusBase)bus ).UpdateTransport( incoming.Transport );

                var login = new LoginResponseContent { IsSuccess = isSuccess, HostName = bus.LocalHostName, Instance = bus.LocalInstance, Topics = bus.LocalTopics };
                Logger.Debug( $"Received Login Request {isSuccess}" );

                // Reusing the request's RequestId lets the client match this response to the GUID
                // it sent.
                var response = new Message<LoginResponseContent>( MessageType.Response, Topic, Subject, incoming.Message.Header.RequestId, login );
                await bus.SendMessageAsync( new[] { incoming.Transport }, response, cancellationToken );
            }
            catch ( System.Exception e )
            {
                // Any exception is only logged, for example when the content is not
                // LoginRequestContent and request is null, and the method still returns true, so
                // the request counts as handled.
                Logger.Warning( e, "Authentication Failed" );
            }

            return true;
        }

        public Task<bool> ProcessOutgoingMessageAsync( IMessageBus bus, OutgoingMessage message, CancellationToken cancellationToken )
        {
            return Task.FromResult( false );
        }

        public Task<bool> ProcessTransportConnectedAsync( IMessageBus bus, IMessageBusTransport transport, CancellationToken cancellationToken )
        {
            return Task.FromResult( true );
        }
    }
}
