/*
 * Carries bus messages over one TCP socket, framing each as a 4-byte big-endian length followed by
 * the payload. Start records the socket and the bus and runs a receive loop that reads one frame
 * at a time into a growing buffer, decodes it and passes it to OnIncomingMessageAsync. A read
 * failure disconnects the transport, reports the disconnect and ends the loop. Sends are
 * serialized by an async lock, so the length and payload of two frames never interleave.
 */
using Platform.Extensions;
using Platform.Logging;
using Microsoft.Extensions.Logging;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Models;
using Platform.Tasks;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Implementation.Tcp
{
    public class MessageBusTcpTransport : MessageBusTransport
    {
        private readonly ILogger Logger;

        /// <summary>
        /// The lock is held across both writes of a frame, and each sender acquires it
        /// asynchronously.
        /// </summary>
        private AsyncMonitor SendMonitor;
        private byte[] ReadBuffer;
        private int ReadSize;
        private Socket Socket;
        private ILoggerContext LoggerContext;

        public MessageBusTcpTransport(ILoggerFactory logger, IMessageBusConverter converter) : base(logger, converter)
        {
            Logger = logger.CreateLogger<MessageBusTcpTransport>();
            SendMonitor = new AsyncMonitor();
            ReadBuffer = new byte[1024];
            ReadSize = 0;
        }

        /// <summary>
        /// Both endpoints are null until Start sets the socket.
        /// </summary>
        public EndPoint LocalEndPoint => Socket?.LocalEndPoint;
        public EndPoint RemoteEndPoint => Socket?.RemoteEndPoint;

        public void Start(MessageBusBase bus, Socket socket, CancellationToken cancellationToken)
        {
            Socket = socket;
            MessageBus = bus;
            LoggerContext = new LoggerContext("RemoteEndpoint", Socket.RemoteEndPoint, "LocalEndpoint", Socket.LocalEndPoint);
            WorkerTask = Task.Run(() => RunReceiverAsync(cancellationToken));
        }

        public override async Task DisconnectAsync(CancellationToken cancellationToken)
        {
            try { await Socket.DisconnectAsync(false, cancellationToken); }
            catch { }

            try { Socket.Dispose(); }
            catch { }
        }

        private async Task RunReceiverAsync(CancellationToken cancellationToken)
        {
            await OnConnectedAsync(cancellationToken);
            
            while (true)
            {
                try { await ReadMessageAsync(cancellationToken); }
                catch (Exception e)
                {
                    // Any read error disconnects the transport before OnDisconnectedAsync is
                    // called, and then the loop ends. This includes a peer close, which arrives as
                    // a zero-byte receive, and an invalid length.
                    await DisconnectAsync(cancellationToken);
                    await OnDisconnectedAsync(e, cancellationToken);
                    Logger.Warning(LoggerContext, e, "Lost TCP connection");
                    return;
                }

                try
                {
                    // ReadBuffer may be larger than the message; ReadSize tells the decoder how
                    // many leading bytes belong to it.
                    var im = new IncomingMessage { Transport = this, Message = MessagingConverter.DecodeMessage(ReadBuffer, ReadSize) };
                    await OnIncomingMessageAsync(im, cancellationToken);
                }
                catch (Exception e) { Logger.Warning(LoggerContext, e, "Error processing incoming TCP message"); }
            }
        }

        public override async Task SendMessageAsync(byte[] data, CancellationToken cancellationToken)
        {
            using (new LoggerSection(Logger, LogLevel.Trace, "Wait", LoggerContext))
            using (await SendMonitor.LockAsync(TimeSpan.FromSeconds(5), cancellationToken))
            using (new LoggerSection(Logger, LogLevel.Trace, "Write", LoggerContext))
            {
                // The length is sent in network byte order, so a 300-byte payload is prefixed with
                // 00 00 01 2C.
                var sizeData = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(data.Length));
                await WriteBufferAsync(sizeData, 4, cancellationToken);
                await WriteBufferAsync(data, data.Length, cancellationToken);
            }
        }

        private async Task WriteBufferAsync(byte[] buffer, int count, CancellationToken cancellationToken)
        {
            var offset = 0;
            while (count > 0)
            {
                var sent = await Socket.SendAsync(buffer, offset, count, SocketFlags.None, TimeSpan.FromSeconds(10.0), cancellationToken);
                // A zero-byte send is treated as a closed connection.
                if (sent == 0) throw new EndOfStreamException();
                count -= sent;
                offset += sent;
            }
        }

        private async Task ReadMessageAsync(CancellationToken cancellationToken)
        {
            await ReadBufferAsync(4, cancellationToken);

            // The big-endian prefix is decoded here, so the bytes 00 00 01 2C give 300.
            ReadSize = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadBuffer, 0));
            // A negative or oversized length ends the connection instead of allocating a buffer
            // for it.
            if (ReadSize < 0 || ReadSize > MaxMessageSize) throw new InvalidDataException("Invalid TCP message size");

            // The payload overwrites the prefix at offset 0, because each read starts from the
            // beginning of the buffer.
            await ReadBufferAsync(ReadSize, cancellationToken);
        }

        private async Task ReadBufferAsync(int count, CancellationToken cancellationToken)
        {
            var offset = 0;
            while (count > 0)
            {
                // The buffer grows only when it is full, by the smaller of the bytes still needed
                // and its current size. For 3000 bytes read in full chunks it goes from 1024 to
                // 2048 to 3000.
                if (ReadBuffer.Length == offset) Array.Resize(ref ReadBuffer, offset + Math.Min(count, ReadBuffer.Length));
                // Each receive asks for no more than the remaining count, so bytes of the next
                // frame stay in the socket.
                var chunk = Math.Min(count, ReadBuffer.Length - offset);
                var received = await Socket.ReceiveAsync(ReadBuffer, offset, chunk, SocketFlags.None, cancellationToken);
                if (received == 0) throw new EndOfStreamException();
                count -= received;
                offset += received;
            }
        }
    }
}
