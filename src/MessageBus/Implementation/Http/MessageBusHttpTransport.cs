/*
 * Carries bus messages as WebSocket text frames over one socket. Start stores the socket and the
 * bus and runs a receive loop that reads a whole message into a growing buffer, decodes it and
 * passes it to OnIncomingMessageAsync. A read failure disconnects the transport, reports the
 * disconnect and ends the loop. Sends go through a bounded queue drained by a single worker at a
 * time, so frames never interleave, and each sender waits until its own frame has been written.
 */
using Platform.Logging;
using Microsoft.Extensions.Logging;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Models;
using Platform.Tasks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Implementation.Http
{
    public class MessageBusHttpTransport : MessageBusTransport
    {
        private readonly ILogger Logger;

        /// <summary>
        /// The queue is guarded by locking on itself. The head item stays queued while it is being
        /// written, so a nonzero count means a drain worker is running.
        /// </summary>
        private Queue<MessageBusHttpMessage> SendQueue;
        private AsyncManualResetEvent SendMonitor;
        private byte[] ReadBuffer;
        private int ReadSize;
        private WebSocket Socket;

        public MessageBusHttpTransport(ILoggerFactory logger, IMessageBusConverter converter) : base(logger, converter)
        {
            Logger = logger.CreateLogger<MessageBusHttpTransport>();
            SendQueue = new Queue<MessageBusHttpMessage>();
            SendMonitor = new AsyncManualResetEvent(true);
            // The read buffer grows in 2048-byte steps as fragments arrive and keeps its size
            // between messages.
            ReadBuffer = new byte[1024];
            ReadSize = 0;
        }

        public void Start(MessageBusBase bus, WebSocket socket, CancellationToken cancellationToken)
        {
            Socket = socket;
            MessageBus = bus;
            WorkerTask = Task.Run(() => RunReceiverAsync(cancellationToken));
        }

        public override async Task DisconnectAsync(CancellationToken cancellationToken)
        {
            try { await Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client Terminating", cancellationToken); }
            catch { }

            try { Socket.Abort(); }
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
                    // Any read error, including a Close frame, shuts the socket down before
                    // OnDisconnectedAsync is called, and then the loop ends.
                    await DisconnectAsync(cancellationToken);
                    await OnDisconnectedAsync(e, cancellationToken);
                    Logger.Warning(e, $"Lost HTTP connection from {RemoteHostName} {RemoteInstance}");
                    return;
                }

                try
                {
                    // Decode or handling errors are logged for that message only and do not drop
                    // the connection.
                    var im = new IncomingMessage { Transport = this, Message = MessagingConverter.DecodeMessage(ReadBuffer, ReadSize) };
                    await OnIncomingMessageAsync(im, cancellationToken);
                }
                catch (Exception e) { Logger.Warning(e, $"Error processing incoming HTTP message from {RemoteHostName} {RemoteInstance}"); }
            }
        }
        
        public override async Task SendMessageAsync(byte[] data, CancellationToken cancellationToken)
        {
            var message = new MessageBusHttpMessage { CancellationToken = cancellationToken, Tcs = new TaskCompletionSource<bool>(), Buffer = data, Size = data.Length };

            while (true)
            {
                lock (SendQueue)
                {
                    // Up to 100 messages may be queued. The 101st sender resets the monitor,
                    // waits, and then checks the limit again.
                    if (SendQueue.Count < 100)
                    {
                        SendQueue.Enqueue(message);
                        // Only the sender that makes the queue non-empty starts a drain worker.
                        // The worker runs until the queue is empty, so only one writer exists at a
                        // time.
                        if (SendQueue.Count == 1) Task.Run(() => ProcessMessageQueueAsync());
                        break;
                    }

                    SendMonitor.Reset();
                }
                
                await SendMonitor.WaitAsync(cancellationToken);
            }

            // This task completes, faults or cancels once the worker has handled this particular
            // message.
            await message.Tcs.Task;
        }

        private async Task ProcessMessageQueueAsync()
        {
            while (true)
            {
                MessageBusHttpMessage message;
                // Peek, not Dequeue, keeps the count at one or more during the write, so a
                // concurrent sender does not start a second worker.
                lock (SendQueue) message = SendQueue.Peek();

                try
                {
                    await WriteMessageAsync(message, message.CancellationToken);
                    message.Tcs.TrySetResult(true);
                }
                catch (Exception e)
                {
                    // A failure is reported as cancellation only if this sender's token was
                    // cancelled; otherwise the sender sees the exception.
                    if (message.CancellationToken.IsCancellationRequested) message.Tcs.TrySetCanceled();
                    else message.Tcs.TrySetException(e);
                }

                lock (SendQueue)
                {
                    SendQueue.Dequeue();
                    // Waiting senders are released only once the queue drops below 20, well under
                    // the limit of 100.
                    if (SendQueue.Count < 20) SendMonitor.Set();
                    // Returning inside the lock means that the next sender to enqueue sees a count
                    // of 1 and starts a fresh worker.
                    if (SendQueue.Count == 0) return;
                }
            }
        }

        private async Task WriteMessageAsync(MessageBusHttpMessage message, CancellationToken cancellationToken)
        {
            var data = new ArraySegment<byte>(message.Buffer, 0, message.Size);
            await Socket.SendAsync(data, WebSocketMessageType.Text, true, cancellationToken);
        }

        private async Task ReadMessageAsync(CancellationToken cancellationToken)
        {
            var offset = 0;
            ReadSize = 0;

            while (true)
            {
                var data = new ArraySegment<byte>(ReadBuffer, offset, ReadBuffer.Length - offset);
                var result = await Socket.ReceiveAsync(data, cancellationToken);

                // A Close frame or a binary frame throws, and the receive loop's catch then
                // disconnects the transport.
                if (result.MessageType == WebSocketMessageType.Close) throw new EndOfStreamException();
                if (result.MessageType != WebSocketMessageType.Text) throw new ApplicationException("Invalid message type");

                ReadSize += result.Count;
                if (result.EndOfMessage) break;

                offset += result.Count;
                if (offset > MaxMessageSize) throw new InvalidDataException("Invalid message size");
                // A full buffer grows by 2048 bytes, so 1024 becomes 3072 and then 5120.
                if (offset == ReadBuffer.Length) Array.Resize(ref ReadBuffer, ReadBuffer.Length + 2048);
            }
        }
    }
}
