/*
 * Shared helpers and tests for the bus server, client, transports, converter, timeout settings and
 * no-discovery setup. FreePort and WaitListeningAsync pick a port and wait until something accepts
 * on it, and the Within overloads bound every wait so a hang fails the test. Problems captures
 * warning-level log text. Services builds the container both sides share, and Pair starts a server
 * in one container, waits for it to listen, then connects a client from a second container over
 * tcp or http. The tests then cover login, authorization, reconnect, commands, large and oversize
 * frames, RPC answers, errors and timeouts, cancellation, a failed connect, message encoding and
 * timeout parsing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Discovery;
using Platform.MessageBus.Extensions;
using Platform.MessageBus.Implementation;
using Platform.MessageBus.Implementation.Http;
using Platform.MessageBus.Implementation.Tcp;
using Platform.MessageBus.MiddleWare;
using Platform.MessageBus.Models;
using Xunit;

namespace Platform.Tests
{
    public partial class Part009PlatformMessageBusTests
    {
        /// <summary>
        /// Default bound for every wait in both files, including connection waits and Within.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Binding to port 0 lets the OS choose a free port. The listener is stopped so the bus can
        /// bind the same port next.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The listeners bind in the background; a client's missed first try costs 10 s.</summary>
        private static async Task WaitListeningAsync(int port)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // The exception filter retries every 50 ms only while less than Wait has passed;
                // after that the SocketException escapes and fails the caller.
                try
                {
                    // A successful connect means the port accepts; the probe is closed at once and
                    // the method returns.
                    using (var probe = new TcpClient()) { await probe.ConnectAsync(IPAddress.Loopback, port); return; }
                }
                catch (SocketException) when (watch.Elapsed < Wait) { await Task.Delay(50); }
            }
        }

        /// <summary>
        /// Fails if the delay finishes first; otherwise awaits the task again to return its result
        /// or rethrow its exception. A late task is not cancelled.
        /// </summary>
        private static async Task<T> Within<T>(Task<T> task)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(Wait)));
            return await task;
        }

        /// <summary>
        /// Same check as above with an optional shorter or longer limit, for tasks that have no
        /// result.
        /// </summary>
        private static async Task Within(Task task, TimeSpan? limit = null)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(limit ?? Wait)));
            await task;
        }

        /// <summary>Keeps the text of every warning or worse.</summary>
        private sealed class Problems : ILoggerProvider, ILogger
        {
            /// <summary>
            /// Written from logging threads and read by tests, so both sides lock this list.
            /// </summary>
            public readonly List<string> Lines = new List<string>();
            /// <summary>
            /// One instance serves every category, so all warnings land in the same list.
            /// </summary>
            public ILogger CreateLogger(string categoryName) => this;
            public IDisposable BeginScope<TState>(TState state) => null;
            /// <summary>
            /// Warning, Error and Critical pass; lower levels are dropped.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (IsEnabled(logLevel)) lock (Lines) Lines.Add(formatter(state, exception));
            }
            public void Dispose() { }
        }

        /// <summary>
        /// Registers the converter, factory and both transport kinds, then lets more add
        /// side-specific parts. The optional problems provider collects warnings.
        /// </summary>
        private static ServiceProvider Services(Action<IServiceCollection> more, Problems problems = null)
        {
            var s = new ServiceCollection();
            s.AddLogging(b => { if (problems != null) b.AddProvider(problems); });
            s.AddSingleton<IMessageBusConverter, MessageBusConverter>();
            s.AddSingleton<IMessageBusFactory, MessageBusFactory>();
            s.AddTransient<MessageBusTcpTransport>();
            s.AddTransient<MessageBusHttpTransport>();
            more(s);
            return s.BuildServiceProvider();
        }

        private sealed class Pair : IAsyncDisposable
        {
            public MessageBusServer<MessageBusServerSettings> Server;
            public MessageBusClient<MessageBusClientSettings> Client;
            public IMessageBusConverter ServerConverter, ClientConverter;
            /// <summary>
            /// Separate sources let a test stop the server or the client alone.
            /// </summary>
            public readonly CancellationTokenSource ServerStop = new CancellationTokenSource(), ClientStop = new CancellationTokenSource();
            public Task ServerTask, ClientTask;
            public int Port;
            public readonly Problems Problems = new Problems();

            /// <summary>
            /// Starts the server, waits until it reports started and its port accepts, then
            /// connects the client and waits until it is connected. A null username gives an
            /// anonymous login.
            /// </summary>
            public static async Task<Pair> StartAsync(string scheme, string username = null)
            {
                var pair = new Pair { Port = FreePort() };
                // The http form ends with "/"; tcp has no path.
                var address = scheme == "tcp" ? $"tcp://127.0.0.1:{pair.Port}" : $"http://127.0.0.1:{pair.Port}/";
                var sp = Services(s =>
                {
                    // Both listener kinds are registered, so the same setup serves either scheme.
                    s.AddTransient<IMessageBusListener, MessageBusTcpListener>();
                    s.AddTransient<IMessageBusListener, MessageBusHttpListener>();
                    s.AddSingleton<IMessageBusServerFilter, ServerAuthenticationFilter>();
                    // HostName "srv" and Instance "i1" are what the client's transport must report
                    // after login.
                    s.Configure<MessageBusServerSettings>(o => { o.Addresses = new[] { address }; o.HostName = "srv"; o.Instance = "i1"; });
                }, pair.Problems);
                // The server is created from the container without being registered in it.
                pair.Server = ActivatorUtilities.CreateInstance<MessageBusServer<MessageBusServerSettings>>(sp);
                // Advertised at login; the client reads these as its transport's RemoteTopics.
                pair.Server.LocalTopics = new Dictionary<string, string> { ["Calc"] = "1.0" };
                pair.ServerConverter = sp.GetRequiredService<IMessageBusConverter>();
                pair.ServerTask = pair.Server.RunAsync(pair.ServerStop.Token);
                // Started does not mean bound, so the port probe follows.
                await Within(pair.Server.IsStarted.WaitAsync());
                await WaitListeningAsync(pair.Port);

                var cp = Services(s =>
                {
                    s.AddTransient<IMessageBusConnector, MessageBusTcpConnector>();
                    s.AddTransient<IMessageBusConnector, MessageBusHttpConnector>();
                    s.AddSingleton<IMessageBusClientFilter, ClientAuthenticationFilter>();
                    // The client takes groups of addresses; here one group holds one address.
                    s.Configure<MessageBusClientSettings>(o => { o.Addresses = new[] { new[] { address } }; o.HostName = "cli"; o.Instance = "c1"; });
                }, pair.Problems);
                pair.Client = ActivatorUtilities.CreateInstance<MessageBusClient<MessageBusClientSettings>>(cp);
                // The server sees this as RemoteTopics["Chat"] = "2.0" on its side of the link.
                pair.Client.LocalTopics = new Dictionary<string, string> { ["Chat"] = "2.0" };
                pair.Client.Username = username;
                pair.ClientConverter = cp.GetRequiredService<IMessageBusConverter>();
                pair.ClientTask = pair.Client.RunAsync(pair.ClientStop.Token);
                Assert.True(await pair.Client.IsConnected.WaitAsync(Wait, CancellationToken.None));
                // The event releases waiters on the receive loop; leave it.
                await Task.Yield();
                return pair;
            }

            /// <summary>
            /// The server's link to this client, found by the client's host name "cli".
            /// </summary>
            public IMessageBusTransport ServerSide => Server.Transports.Single(t => t.RemoteHostName == "cli");

            public async ValueTask DisposeAsync()
            {
                ClientStop.Cancel();
                ServerStop.Cancel();
                // A null task counts as done. Faults are not rethrown, and the wait is bounded by
                // Wait.
                await Task.WhenAny(Task.WhenAll(ServerTask ?? Task.CompletedTask, ClientTask ?? Task.CompletedTask), Task.Delay(Wait));
            }
        }

        // Job 1: login over both transports; each side's Instance setting reaches the other and both sides are connected (mends).
        [Theory]
        [InlineData("tcp")]
        [InlineData("http")]
        public async Task ServerAndClient_ConnectAndLogIn(string scheme)
        {
            // Each side must see the other's host name, instance and topic versions after login.
            await using var pair = await Pair.StartAsync(scheme);
            var toServer = pair.Client.Transports.Single();
            Assert.Equal("srv", toServer.RemoteHostName);
            Assert.Equal("i1", toServer.RemoteInstance);
            Assert.Equal("1.0", toServer.RemoteTopics["Calc"]);
            var toClient = pair.ServerSide;
            Assert.Equal("c1", toClient.RemoteInstance);
            Assert.Equal("2.0", toClient.RemoteTopics["Chat"]);
            Assert.True(await pair.Server.IsConnected.WaitAsync(Wait, CancellationToken.None));
        }

        // Mend: a login with a user name is authorized, one without is anonymous, on both sides.
        [Theory]
        [InlineData(null, false)]
        [InlineData("user", true)]
        public async Task Login_AuthorizedOnlyWithUserName(string username, bool authorized)
        {
            // With "user" both sides report IsAuthenticated; with null neither does.
            await using var pair = await Pair.StartAsync("tcp", username);
            Assert.Equal(authorized, pair.ServerSide.IsAuthenticated);
            Assert.Equal(authorized, pair.Client.Transports.Single().IsAuthenticated);
        }

        // Job 1: after the server restarts the client logs in again (its retry waits 10 s).
        [Fact]
        public async Task Client_ReconnectsAfterServerRestart()
        {
            await using var pair = await Pair.StartAsync("tcp");
            // Subscribed before the restart so the drop is not missed.
            var lost = pair.Client.IsConnectedObservable.FirstAsync(s => !s).ToTask();
            pair.Server.Restart();
            await Within(lost);
            var back = pair.Client.IsConnectedObservable.FirstAsync(s => s).ToTask();
            // 25 s leaves room for the client's 10 s retry delay plus the new login.
            await Within(back, TimeSpan.FromSeconds(25));
            Assert.Equal("srv", pair.Client.Transports.Single().RemoteHostName);
        }

        // Job 2: a command to every connection and one to a host by name (trimmed, any case).
        [Fact]
        public async Task Commands_ReachAllAndNamedHost()
        {
            await using var pair = await Pair.StartAsync("tcp");
            // Both sides map Chat/Say to string, so each can decode the content it receives.
            pair.ServerConverter.AddMapping<string>("Chat", "Say", MessageType.Command);
            pair.ClientConverter.AddMapping<string>("Chat", "Say", MessageType.Command);
            var atServer = pair.Server.IncomingMessages.Where(m => m.Is("Chat", "Say")).Select(m => ((Message<string>)m.Message).Content).FirstAsync().ToTask();
            var atClient = pair.Client.IncomingMessages.Where(m => m.Is("Chat", "Say")).Select(m => ((Message<string>)m.Message).Content).FirstAsync().ToTask();

            await pair.Client.SendCommandAsync("Chat", "Say", "hello", CancellationToken.None);
            Assert.Equal("hello", await Within(atServer));

            // "other" matches no host; if it reached the client, atClient would get "not-you"
            // first and the test would fail.
            await pair.Server.SendCommandToAsync("other", "Chat", "Say", "not-you", CancellationToken.None);
            // " CLI " reaches host "cli" once it is trimmed and compared without regard to case.
            await pair.Server.SendCommandToAsync(" CLI ", "Chat", "Say", "to-client", CancellationToken.None);
            Assert.Equal("to-client", await Within(atClient));
        }

        // Messages larger than the read buffers grow them on both transports.
        [Theory]
        [InlineData("tcp")]
        [InlineData("http")]
        public async Task Commands_LargeMessagesCrossBothTransports(string scheme)
        {
            await using var pair = await Pair.StartAsync(scheme);
            pair.ServerConverter.AddMapping<string>("Chat", "Say", MessageType.Command);
            var atServer = pair.Server.IncomingMessages.Where(m => m.Is("Chat", "Say")).Select(m => ((Message<string>)m.Message).Content).FirstAsync().ToTask();
            // 100,000 characters, larger than the read buffers, so both transports must grow them
            // to pass.
            var text = new string('x', 100_000);
            await pair.Client.SendCommandAsync("Chat", "Say", text, CancellationToken.None);
            Assert.Equal(text, await Within(atServer));
        }

        // Mend: a TCP length prefix over the frame limit closes the connection instead of reading on.
        [Fact]
        public async Task Tcp_OversizeLengthPrefixClosesConnection()
        {
            await using var pair = await Pair.StartAsync("tcp");
            using var raw = new TcpClient();
            await raw.ConnectAsync(IPAddress.Loopback, pair.Port);
            var stream = raw.GetStream();
            // Writes a length prefix over the frame limit and a few payload bytes; the server must
            // close instead of waiting for the rest.
            await stream.WriteAsync(new byte[] { 0x7F, 0xFF, 0xFF, 0xF0, 1, 2, 3 });
            // Reading 0 bytes means the peer closed; an IOException from a reset connection counts
            // as closed too.
            async Task<int> ReadAsync() { try { return await stream.ReadAsync(new byte[1]); } catch (System.IO.IOException) { return 0; } }
            Assert.Equal(0, await Within(ReadAsync()));
        }

        // Job 3: RPC with answer, remote error, timeout and a named host. Mends: a sync call after an
        // awaited one no longer blocks the receive loop; a host no transport reaches ends at the
        // timeout instead of waiting forever.
        [Fact]
        public async Task Rpc_AnswersErrorsAndTimeouts()
        {
            await using var pair = await Pair.StartAsync("tcp");
            // The server decodes Add requests as int[] and the client decodes Add responses as
            // int.
            pair.ServerConverter.AddMapping<int[]>("Calc", "Add", MessageType.Request);
            pair.ClientConverter.AddMapping<int>("Calc", "Add", MessageType.Response);
            // Answers each Add request with the sum, e.g. [2, 3] gives 5.
            pair.Server.IncomingMessages.Where(m => m.Is("Calc", "Add", MessageType.Request))
                .Subscribe(async m => await pair.Server.SendResponseAsync(m, ((Message<int[]>)m.Message).Content.Sum(), CancellationToken.None));
            pair.Server.IncomingMessages.Where(m => m.Is("Calc", "Fail", MessageType.Request))
                .Subscribe(async m => await pair.Server.SendErrorResponseAsync(m, new InvalidOperationException("empty"), CancellationToken.None));

            var answer = await pair.Client.GetResponseAsync("Calc", "Add", new[] { 2, 3 }, Wait, CancellationToken.None);
            Assert.Equal(5, ((Message<int>)answer.Message).Content);
            // Blocks the test thread on a second call. The 3 s timeout bounds it if the receive
            // loop stalls.
            var sync = pair.Client.GetResponseAsync("Calc", "Add", new[] { 20, 22 }, TimeSpan.FromSeconds(3), CancellationToken.None).GetAwaiter().GetResult();
            Assert.Equal(42, ((Message<int>)sync.Message).Content);

            // Uses the overload with no content; the server's error response comes back as
            // MessageBusRemoteErrorException.
            var error = await Assert.ThrowsAsync<MessageBusRemoteErrorException>(() => pair.Client.GetResponseAsync("Calc", "Fail", Wait, CancellationToken.None));
            Assert.Equal("InvalidOperationException", error.ErrorType);
            Assert.Equal("empty", error.Message);

            // No handler answers Nobody, so the call ends after 300 ms with TimeoutException.
            await Assert.ThrowsAsync<TimeoutException>(() => pair.Client.GetResponseAsync("Calc", "Nobody", TimeSpan.FromMilliseconds(300), CancellationToken.None));

            // " SRV" still reaches the server named "srv".
            var fromHost = await pair.Client.GetResponseFromAsync(" SRV", "Calc", "Add", new[] { 4, 5 }, Wait, CancellationToken.None);
            Assert.Equal(9, ((Message<int>)fromHost.Message).Content);

            // No transport reaches "nobody", but the call must still end at its 300 ms timeout;
            // Within turns a hang into a failure after 10 s.
            var nobody = pair.Client.GetResponseFromAsync("nobody", "Calc", "Add", new[] { 1 }, TimeSpan.FromMilliseconds(300), CancellationToken.None);
            await Assert.ThrowsAsync<TimeoutException>(() => Within(nobody));
            var plain = pair.Client.GetResponseFromAsync("nobody", "Calc", "Ping", TimeSpan.FromMilliseconds(300), CancellationToken.None);
            await Assert.ThrowsAsync<TimeoutException>(() => Within(plain));
        }

        // Job 5: cancelling stops at once and closes the connections on both sides.
        [Fact]
        public async Task Cancel_StopsAtOnceAndClosesConnections()
        {
            await using var pair = await Pair.StartAsync("tcp");
            var lost = pair.Client.IsConnectedObservable.FirstAsync(s => !s).ToTask();
            // Only the server stops here, so the client must notice the lost connection by itself.
            pair.ServerStop.Cancel();
            await Within(pair.ServerTask, TimeSpan.FromSeconds(3));
            // The stopped server must have dropped every transport.
            Assert.Empty(pair.Server.Transports);
            await Within(lost, TimeSpan.FromSeconds(3));

            pair.ClientStop.Cancel();
            await Within(pair.ClientTask, TimeSpan.FromSeconds(3));
            Assert.Empty(pair.Client.Transports);
            // No warning or error mentioning "Cleanup" may be logged while shutting down.
            lock (pair.Problems.Lines) Assert.DoesNotContain(pair.Problems.Lines, l => l.Contains("Cleanup"));
        }

        // Mend: a listener waiting to retry a failed bind stops at once, not after its 10 s delay.
        [Theory]
        [InlineData("tcp")]
        [InlineData("http")]
        public async Task Cancel_StopsListenerWaitingToRetry(string scheme)
        {
            // Keeps the port taken so the server's bind fails and its listener waits to retry.
            var busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            try
            {
                var port = ((IPEndPoint)busy.LocalEndpoint).Port;
                var address = scheme == "tcp" ? $"tcp://127.0.0.1:{port}" : $"http://127.0.0.1:{port}/";
                var problems = new Problems();
                var sp = Services(s =>
                {
                    s.AddTransient<IMessageBusListener, MessageBusTcpListener>();
                    s.AddTransient<IMessageBusListener, MessageBusHttpListener>();
                    s.Configure<MessageBusServerSettings>(o => o.Addresses = new[] { address });
                }, problems);
                var server = ActivatorUtilities.CreateInstance<MessageBusServer<MessageBusServerSettings>>(sp);
                using var stop = new CancellationTokenSource();
                var task = server.RunAsync(stop.Token);
                // Polls the captured warnings until a "Failed listening" entry shows the bind
                // failed.
                bool Failed() { lock (problems.Lines) return problems.Lines.Any(l => l.Contains("Failed listening")); }
                for (var watch = Stopwatch.StartNew(); !Failed() && watch.Elapsed < Wait;) await Task.Delay(50);
                Assert.True(Failed());
                stop.Cancel();
                // 5 s is below the 10 s retry delay, so this passes only if cancellation ends the
                // wait at once.
                await Within(task, TimeSpan.FromSeconds(5));
            }
            finally { busy.Stop(); }
        }

        // The client's own stop closes its link, so the server drops the connection.
        [Fact]
        public async Task Cancel_ClientClosesItsConnection()
        {
            await using var pair = await Pair.StartAsync("http");
            // Subscribed before the client stops so the server's removal of "cli" is seen.
            var removed = pair.Server.TransportRemoved.FirstAsync(t => t.RemoteHostName == "cli").ToTask();
            pair.ClientStop.Cancel();
            await Within(pair.ClientTask, TimeSpan.FromSeconds(3));
            await Within(removed, TimeSpan.FromSeconds(3));
        }

        // Mend: a failed WebSocket connect gives no transport.
        [Fact]
        public async Task HttpConnector_FailedConnectReturnsNull()
        {
            // Only the http connector is registered, and nothing listens on the chosen port.
            var sp = Services(s => s.AddTransient<IMessageBusConnector, MessageBusHttpConnector>());
            var client = ActivatorUtilities.CreateInstance<MessageBusClient<MessageBusClientSettings>>(sp);
            var connector = sp.GetServices<IMessageBusConnector>().Single();
            Assert.Null(await connector.ConnectAsync(client, $"http://127.0.0.1:{FreePort()}/", CancellationToken.None));
        }

        // Job 4: mapped messages encode and decode; unmapped give the header only; no header gives null.
        [Fact]
        public void Converter_EncodesAndDecodesMappedMessages()
        {
            // Built directly, without a container.
            var converter = new MessageBusConverter();
            converter.AddMapping<int[]>("Calc", "Add", MessageType.Request);
            var data = converter.EncodeMessage(new Message<int[]>(MessageType.Request, "Calc", "Add", "r1", new[] { 2, 3 }));
            // The encoded JSON writes the message type as its name, not a number.
            Assert.Contains("\"Type\":\"Request\"", Encoding.UTF8.GetString(data));

            // DecodeMessage takes the buffer and the number of valid bytes in it.
            var decoded = Assert.IsType<Message<int[]>>(converter.DecodeMessage(data, data.Length));
            Assert.Equal(new[] { 2, 3 }, decoded.Content);
            Assert.Equal("r1", decoded.Header.RequestId);

            // Chat/Say has no mapping here; this constructor produces a Command, as the next
            // checks show.
            var unmapped = converter.EncodeMessage(new Message<string>("Chat", "Say", "x"));
            // An unmapped message decodes to the plain Message with its header and null content.
            var plain = Assert.IsType<Message>(converter.DecodeMessage(unmapped, unmapped.Length));
            Assert.Equal(MessageType.Command, plain.Header.Type);
            Assert.Null(plain.GetContent());

            // JSON with no header decodes to null.
            var empty = Encoding.UTF8.GetBytes("{}");
            Assert.Null(converter.DecodeMessage(empty, empty.Length));
        }

        // Job 4: the argument wins over Timeout, which wins over 6 s (client) / 5 s (server).
        [Fact]
        public void Settings_GetTimeoutRules()
        {
            // Defaults are 6 s for the client and 5 s for the server.
            Assert.Equal(TimeSpan.FromSeconds(6), new MessageBusClientSettings().GetTimeout(null));
            Assert.Equal(TimeSpan.FromSeconds(5), new MessageBusServerSettings().GetTimeout(null));
            var client = new MessageBusClientSettings { Timeout = "2m" };
            Assert.Equal(TimeSpan.FromMinutes(2), client.GetTimeout(null));
            // The argument wins over the configured "2m"; "ms" gives milliseconds.
            Assert.Equal(TimeSpan.FromMilliseconds(250), client.GetTimeout("250ms"));
            // " None " is trimmed and matched without regard to case; null means no timeout.
            Assert.Null(client.GetTimeout(" None "));
            // An empty argument falls back to the settings' Timeout, here "none", so the result is
            // null.
            Assert.Null(new MessageBusServerSettings { Timeout = "none" }.GetTimeout(""));
            // The test expects text that cannot be parsed to give 5 s, even for the client.
            Assert.Equal(TimeSpan.FromSeconds(5), client.GetTimeout("abc"));
            // A value too large for TimeSpan also gives 5 s, as does "nans" below.
            Assert.Equal(TimeSpan.FromSeconds(5), client.GetTimeout("99999999d"));
            Assert.Equal(TimeSpan.FromSeconds(5), client.GetTimeout("nans"));
        }

        // Job 4: no discovery resolves both sides and lists nothing.
        [Fact]
        public async Task UseNoDiscovery_ListsNoRegistrations()
        {
            // Both discovery interfaces must resolve, and the subscriber returns an empty list for
            // any name.
            var sp = new ServiceCollection().UseNoDiscovery().BuildServiceProvider();
            Assert.NotNull(sp.GetRequiredService<IDiscoveryPublisher>());
            Assert.Empty(await sp.GetRequiredService<IDiscoverySubscriber>().GetRegistrationsAsync("any"));
        }
    }
}
