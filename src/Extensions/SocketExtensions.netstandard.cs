/*
 * Wraps Socket's blocking and Begin/End calls so callers get either a timeout on a blocking
 * datagram call or a Task for asynchronous receive, send, send-to, accept, connect and disconnect;
 * it also sets TCP keep-alive in a way that depends on the platform. Each async method hands a
 * TaskCompletionSource to a Begin* call as the state object. The completion callback recovers the
 * socket from the task's AsyncState, calls the matching End* method and completes the task through
 * ProcessAsyncResult. Cancellation and timeouts work by disposing the socket, which makes the
 * pending End* call fail and leaves the socket unusable afterwards. Timed overloads link a timer
 * with the caller's token and check the timer's state to report a TimeoutException rather than a
 * cancellation.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Extensions
{
    /// <summary>
    /// All members are static extension methods on Socket, and the class keeps no state of its own.
    /// </summary>
    public static class SocketExtensions
    {
        /// <summary>
        /// Send a datagram
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="flags"></param>
        /// <param name="endpoint"></param>
        /// <param name="timeout">milliseconds</param>
        /// <returns></returns>
        public static int SendTo(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags, EndPoint endpoint, int timeout)
        {
            // Poll takes microseconds, so the millisecond timeout is multiplied by 1000: 250 ms
            // becomes 250000 µs. With Timeout.Infinite (-1) the poll is skipped and SendTo blocks
            // as the socket normally would.
            if (timeout != Timeout.Infinite && !socket.Poll(timeout*1000, SelectMode.SelectWrite))
            {
                throw new TimeoutException("Timeout sending socket data");
            }

            // Reached only once the socket reports writable or no timeout was requested; the
            // return value is the byte count SendTo reports.
            return socket.SendTo(buffer, offset, size, flags, endpoint);
        }

        /// <summary>
        /// Receive a datagram
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="flags"></param>
        /// <param name="endpoint"></param>
        /// <param name="timeout">milliseconds</param>
        /// <returns></returns>
        public static int ReceiveFrom(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags, ref EndPoint endpoint, int timeout)
        {
            // Same millisecond-to-microsecond conversion as in SendTo; if Poll returns false
            // within the window, this throws before any read is attempted.
            if (timeout != Timeout.Infinite && !socket.Poll(timeout*1000, SelectMode.SelectRead))
            {
                throw new TimeoutException("Timeout receiving socket data");
            }

            // endpoint is passed by ref so ReceiveFrom can overwrite it with the sender's address.
            return socket.ReceiveFrom(buffer, offset, size, flags, ref endpoint);
        }

        /// <summary>
        /// Completes tcs for the timed overloads. It runs action, which calls End* and sets the
        /// result, and sorts failures into timeout, cancellation or plain error.
        /// OperationCanceledException, ObjectDisposedException and a SocketException with
        /// OperationAborted are the ways a disposed socket shows up from End*.
        /// </summary>
        private static void ProcessAsyncResult<T>(
            TaskCompletionSource<T> tcs,
            CancellationTokenSource timer,
            Action action)
        {
            // If End* throws, SetResult inside action never runs, so one of the catch blocks below
            // completes the task instead.
            try
            {
                action();
            }
            catch (Exception err) when (err is OperationCanceledException || err is ObjectDisposedException || (err as SocketException)?.SocketErrorCode == SocketError.OperationAborted)
            {
                // Either source disposes the socket, so End* fails as aborted; the timer is the
                // only way to know which one it was.
                if (timer.IsCancellationRequested)
                {
                    // The caught error is kept as InnerException so the underlying socket failure
                    // stays visible.
                    tcs.SetException(new TimeoutException("Socket Send Timeout", err));
                }
                else
                {
                    // If the timer has not fired, the caller's token triggered the disposal or the
                    // socket was disposed from elsewhere; both are reported as a canceled task,
                    // which await rethrows as TaskCanceledException.
                    tcs.SetCanceled();
                }
            }
            catch (Exception err)
            {
                // Any other failure, such as a connection reset, reaches the awaiting caller
                // unchanged.
                tcs.SetException(err);
            }
        }

        /// <summary>
        /// Used by the overloads without a timeout. Every exception from action faults the task,
        /// including the ones a cancellation-triggered disposal causes, so those callers see that
        /// exception rather than a canceled task.
        /// </summary>
        private static void ProcessAsyncResult<T>(TaskCompletionSource<T> tcs, Action action)
        {
            try
            {
                action();
            }
            catch (Exception err)
            {
                tcs.SetException(err);
            }
        }

        /// <summary>
        /// Writes three 32-bit values in this order: the on/off flag, the keep-alive time and the
        /// interval. BitConverter uses the machine's byte order, so the buffer matches the native
        /// layout that IOControl passes through. Off Windows the keep-alive socket options are set
        /// instead, with the milliseconds given in whole seconds.
        /// </summary>
        public static void SetKeepAlive(this Socket socket, bool enable, int timeout = 0, int interval = 0)
        {
            // Outside Windows the byte layout for IOControl is not used; the portable socket
            // options are set instead.
            if (!OperatingSystem.IsWindows())
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, enable);
                // These TCP options take seconds: 1500 ms gives 1, and 400 ms would give 0, so
                // Math.Max raises it to 1. A timeout or interval of 0 or less leaves the system
                // value in place.
                if (enable && timeout > 0) socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, Math.Max(1, timeout / 1000));
                if (enable && interval > 0) socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, Math.Max(1, interval / 1000));
                return;
            }
            // Twelve bytes, holding three 4-byte slots at offsets 0, 4 and 8.
            var keepAliveData = new byte[3 * 4];
            var keepAlive = BitConverter.GetBytes(enable ? 1 : 0);
            // The Windows path writes timeout and interval as milliseconds, unlike the seconds
            // used above; for example, a timeout of 30000 is written as 30000.
            var time = BitConverter.GetBytes(timeout);
            var intervalBuf = BitConverter.GetBytes(interval);
            Array.Copy(keepAlive, 0, keepAliveData, 0, 4);
            Array.Copy(time, 0, keepAliveData, 4, 4);
            Array.Copy(intervalBuf, 0, keepAliveData, 8, 4);
            // The same buffer is given as both input and output, and the output is not read
            // afterwards.
            socket.IOControl(IOControlCode.KeepAliveValues, keepAliveData, keepAliveData);
        }

        /// <summary>
        /// Cancellation here disposes the socket rather than stopping just this receive, so any
        /// other operation on the socket also fails.
        /// </summary>
        public static async Task<int> ReceiveAsync(this Socket socket, byte[] buffer, int offset, int count, SocketFlags flags, CancellationToken cancellationToken = default(CancellationToken))
        {
            // ReSharper disable once AccessToDisposedClosure
            using (cancellationToken.Register(() => socket.Dispose()))
            {
                // The socket becomes Task.AsyncState, which lets the callback below reach it
                // without capturing the outer variable.
                var tcs = new TaskCompletionSource<int>(socket);
                // tcs travels as the Begin* state object and comes back as iar.AsyncState; the
                // callback runs when the receive completes, possibly on another thread.
                socket.BeginReceive(buffer, offset, count, flags, iar =>
                {
                    var t = (TaskCompletionSource<int>) iar.AsyncState;
                    var s = (Socket) t.Task.AsyncState;
                    // EndReceive returns the number of bytes read, which becomes the task result.
                    ProcessAsyncResult(t, () => t.SetResult(s.EndReceive(iar)));
                }, tcs);
                // The using block ends only after this await, so the registration stays active for
                // the whole operation, and a cancel after completion no longer disposes the
                // socket.
                return await tcs.Task;
            }
        }

        /// <summary>
        /// The timeout and the caller's token both end the wait by disposing the socket; a timeout
        /// surfaces as TimeoutException and a cancellation as a canceled task.
        /// </summary>
        public static async Task<int> ReceiveAsync(this Socket socket, byte[] buffer, int offset, int count, SocketFlags flags, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The timer starts counting when it is created, so the timeout covers the whole call,
            // including BeginReceive.
            using (var timer = new CancellationTokenSource(timeout))
            {
                // The linked token fires when either the timer or the caller's token fires, so one
                // registration covers both.
                using (var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken))
                {
                    // ReSharper disable once AccessToDisposedClosure
                    var registration = tokenSource.Token.Register(() => socket.Dispose());
                    try
                    {
                        var tcs = new TaskCompletionSource<int>(socket);
                        socket.BeginReceive(buffer, offset, count, flags, iar =>
                        {
                            var t = (TaskCompletionSource<int>) iar.AsyncState;
                            var s = (Socket) t.Task.AsyncState;
                            // Passing timer lets ProcessAsyncResult tell a timeout from a caller
                            // cancellation by checking whether the timer fired.
                            ProcessAsyncResult(t, timer, () => t.SetResult(s.EndReceive(iar)));
                        }, tcs);
                        return await tcs.Task;
                    }
                    finally
                    {
                        // Unregistering before the linked source and the timer are disposed keeps
                        // a late timer tick from disposing a socket whose operation has already
                        // finished.
                        registration.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as the untimed ReceiveAsync, but with BeginSend and EndSend; the result is
        /// the number of bytes EndSend reports.
        /// </summary>
        public static async Task<int> SendAsync(this Socket socket, byte[] buffer, int offset, int count, SocketFlags flags, CancellationToken cancellationToken = default(CancellationToken))
        {
            // ReSharper disable once AccessToDisposedClosure
            using (cancellationToken.Register(() => socket.Dispose()))
            {
                var tcs = new TaskCompletionSource<int>(socket);
                socket.BeginSend(buffer, offset, count, flags, iar =>
                {
                    var t = (TaskCompletionSource<int>) iar.AsyncState;
                    var s = (Socket) t.Task.AsyncState;
                    ProcessAsyncResult(t, () => 
                        t.SetResult(s.EndSend(iar)));
                }, tcs);
                return await tcs.Task;
            }
        }

        /// <summary>
        /// Timed send with the same flow as the timed ReceiveAsync; the timeout is counted from
        /// entry until EndSend returns.
        /// </summary>
        public static async Task<int> SendAsync(this Socket socket, byte[] buffer, int offset, int count, SocketFlags flags, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var timer = new CancellationTokenSource(timeout))
            {
                using (var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken))
                {
                    // ReSharper disable once AccessToDisposedClosure
                    var registration = tokenSource.Token.Register(() => socket.Dispose());
                    try
                    {
                        var tcs = new TaskCompletionSource<int>(socket);
                        socket.BeginSend(buffer, offset, count, flags, iar =>
                        {
                            var t = (TaskCompletionSource<int>) iar.AsyncState;
                            var s = (Socket) t.Task.AsyncState;
                            ProcessAsyncResult(t, timer, () => t.SetResult(s.EndSend(iar)));
                        }, tcs);
                        return await tcs.Task;
                    }
                    finally
                    {
                        registration.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Datagram send to endPoint, with the same cancellation behaviour as the other untimed
        /// methods.
        /// </summary>
        public static async Task<int> SendToAsync(this Socket socket, byte[] buffer, int offset, int count, SocketFlags flags, EndPoint endPoint, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (cancellationToken.Register(() => socket.Dispose()))
            {
                var tcs = new TaskCompletionSource<int>(socket);
                socket.BeginSendTo(buffer, offset, count, flags, endPoint, iar =>
                {
                    var t = (TaskCompletionSource<int>) iar.AsyncState;
                    var s = (Socket) t.Task.AsyncState;
                    ProcessAsyncResult(t, () => t.SetResult(s.EndSendTo(iar)));
                }, tcs);
                return await tcs.Task;
            }
        }

        /// <summary>
        /// Timed version of SendToAsync, built like the timed ReceiveAsync.
        /// </summary>
        public static async Task<int> SendToAsync(this Socket socket, byte[] buffer, int offset, int count, SocketFlags flags, EndPoint endPoint, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var timer = new CancellationTokenSource(timeout))
            {
                using (var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken))
                {
                    // ReSharper disable once AccessToDisposedClosure
                    var registration = tokenSource.Token.Register(() => socket.Dispose());
                    try
                    {
                        var tcs = new TaskCompletionSource<int>(socket);
                        socket.BeginSendTo(buffer, offset, count, flags, endPoint, iar =>
                        {
                            var t = (TaskCompletionSource<int>) iar.AsyncState;
                            var s = (Socket) t.Task.AsyncState;
                            ProcessAsyncResult(t, timer, () => t.SetResult(s.EndSendTo(iar)));
                        }, tcs);
                        return await tcs.Task;
                    }
                    finally
                    {
                        registration.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// The result is the new socket for the accepted connection; cancelling disposes the
        /// listening socket, so later accepts on it fail.
        /// </summary>
        public static async Task<Socket> AcceptAsync(this Socket socket, CancellationToken cancellationToken = default(CancellationToken))
        {
            // ReSharper disable once AccessToDisposedClosure
            using (cancellationToken.Register(() => socket.Dispose()))
            {
                var tcs = new TaskCompletionSource<Socket>(socket);
                socket.BeginAccept(iar =>
                {
                    var t = (TaskCompletionSource<Socket>) iar.AsyncState;
                    var s = (Socket) t.Task.AsyncState;
                    ProcessAsyncResult(t, () => t.SetResult(s.EndAccept(iar)));
                }, tcs);
                return await tcs.Task;
            }
        }

        /// <summary>
        /// A timeout also disposes the listener, so the caller needs a new listening socket to keep
        /// accepting.
        /// </summary>
        public static async Task<Socket> AcceptAsync(this Socket socket, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var timer = new CancellationTokenSource(timeout))
            {
                using (var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken))
                {
                    // ReSharper disable once AccessToDisposedClosure
                    var registration = tokenSource.Token.Register(() => socket.Dispose());
                    try
                    {
                        var tcs = new TaskCompletionSource<Socket>(socket);
                        socket.BeginAccept(iar =>
                        {
                            var t = (TaskCompletionSource<Socket>) iar.AsyncState;
                            var s = (Socket) t.Task.AsyncState;
                            ProcessAsyncResult(t, timer, () => t.SetResult(s.EndAccept(iar)));
                        }, tcs);
                        return await tcs.Task;
                    }
                    finally
                    {
                        registration.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// TaskCompletionSource needs a type argument, so Unit.Default is set as the result and the
        /// returned Task carries no value.
        /// </summary>
        public static async Task ConnectAsync(this Socket socket, IPEndPoint endpoint, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (cancellationToken.Register(() => socket.Dispose()))
            {
                var tcs = new TaskCompletionSource<Unit>(socket);
                socket.BeginConnect(endpoint, iar =>
                {
                    var t = (TaskCompletionSource<Unit>) iar.AsyncState;
                    var s = (Socket) t.Task.AsyncState;
                    ProcessAsyncResult(t, () =>
                    {
                        // EndConnect throws if the connection failed, so SetResult runs only after
                        // a successful connect.
                        s.EndConnect(iar);
                        t.SetResult(Unit.Default);
                    });
                }, tcs);

                await tcs.Task;
            }
        }

        /// <summary>
        /// Timed connect; if the timer fires before the connection completes, the socket is
        /// disposed and the task fails with TimeoutException.
        /// </summary>
        public static async Task ConnectAsync(this Socket socket, IPEndPoint endpoint, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var timer = new CancellationTokenSource(timeout))
            {
                using (var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken))
                {
                    // ReSharper disable once AccessToDisposedClosure
                    var registration = tokenSource.Token.Register(() => socket.Dispose());
                    try
                    {
                        var tcs = new TaskCompletionSource<Unit>(socket);
                        socket.BeginConnect(endpoint, iar =>
                        {
                            var t = (TaskCompletionSource<Unit>) iar.AsyncState;
                            var s = (Socket) t.Task.AsyncState;
                            ProcessAsyncResult(t, timer, () =>
                            {
                                s.EndConnect(iar);
                                t.SetResult(Unit.Default);
                            });
                        }, tcs);

                        await tcs.Task;
                    }
                    finally
                    {
                        registration.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// reuseSocket is passed through to BeginDisconnect; a cancellation disposes the socket, so
        /// it cannot be reused after that.
        /// </summary>
        public static async Task DisconnectAsync(this Socket socket, bool reuseSocket, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (cancellationToken.Register(() => socket.Dispose()))
            {
                var tcs = new TaskCompletionSource<Unit>(socket);
                socket.BeginDisconnect(reuseSocket, iar =>
                {
                    var t = (TaskCompletionSource<Unit>) iar.AsyncState;
                    var s = (Socket) t.Task.AsyncState;
                    ProcessAsyncResult(t, () =>
                    {
                        // EndDisconnect must run before SetResult so that a failed disconnect
                        // faults the task instead of completing it.
                        s.EndDisconnect(iar);
                        t.SetResult(Unit.Default);
                    });
                }, tcs);

                await tcs.Task;
            }
        }

        /// <summary>
        /// Timed disconnect, following the same flow as the other timed overloads.
        /// </summary>
        public static async Task DisconnectAsync(this Socket socket, bool reuseSocket, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var timer = new CancellationTokenSource(timeout))
            {
                using (var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken))
                {
                    // ReSharper disable once AccessToDisposedClosure
                    var registration = tokenSource.Token.Register(() => socket.Dispose());
                    try
                    {
                        var tcs = new TaskCompletionSource<Unit>(socket);
                        socket.BeginDisconnect(reuseSocket, iar =>
                        {
                            var t = (TaskCompletionSource<Unit>) iar.AsyncState;
                            var s = (Socket) t.Task.AsyncState;
                            ProcessAsyncResult(t, timer, () =>
                            {
                                s.EndDisconnect(iar);
                                t.SetResult(Unit.Default);
                            });
                        }, tcs);
                        await tcs.Task;
                    }
                    finally
                    {
                        // Runs on success, failure and timeout alike, before the enclosing using
                        // blocks dispose the linked source and the timer.
                        registration.Dispose();
                    }
                }
            }
        }
    }
}
