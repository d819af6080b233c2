/*
 * Exercises the message bus's generated RPC layer: each interface declares member shapes and
 * attributes, and the concrete services answer on the server side. RpcHost builds one container
 * from a free port and in-memory settings and lets the test register the bus. It then adds the
 * real services, resolves exactly one server and one client module task, and starts the server
 * before the client. Each test casts the client to a service interface and checks calls, commands,
 * events, streams and callbacks against the server's service. Some tests instead watch the raw
 * incoming messages to check topic and subject names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Extensions;
using Platform.MessageBus.Implementation;
using Platform.MessageBus.Models;
using Platform.MessageBus.Rpc;
using Platform.Modules.Abstract;
using Xunit;

namespace Platform.Tests
{
    /// <summary>
    /// The attribute sets topic "Calc" at version "1.0"; the names test expects exactly these
    /// values in the client's RemoteTopics.
    /// </summary>
    [MessageBusTopic("Calc", "1.0")]
    public interface IBusCalcService
    {
        Task<int> AddAsync(int a, int b);
        Task<string> EchoAsync(string text);
        int Twice(int value);
        /// <summary>
        /// Command-typed, so nothing waits for an answer; the test polls the service's Seen list to
        /// find out when it ran.
        /// </summary>
        [MessageBusSubject(messageType: MessageType.Command)]
        Task NoteAsync(string note);
        /// <summary>
        /// The test passes 1 s here, yet expects the service to record that it got
        /// Timeout.InfiniteTimeSpan.
        /// </summary>
        [MessageBusSubject(messageType: MessageType.Command)]
        void Log(string line, TimeSpan timeout);
        /// <summary>
        /// The test passes " SRV " and expects "srv" back. The same call with host "nobody" only
        /// ends through its cancellation token.
        /// </summary>
        Task<string> WhoAsync(string hostname, TimeSpan timeout, CancellationToken cancellationToken);
        /// <summary>
        /// The service only ends when its token is cancelled. With this attribute, the test expects
        /// a remote TaskCanceledException even though it passes 8 s.
        /// </summary>
        [MessageBusSubject(timeout: "2s")]
        Task HangAsync(TimeSpan timeout, CancellationToken cancellationToken);
        Task FailAsync();
        event EventHandler<string> Ticked;
        /// <summary>
        /// The subject name "Values" replaces the member name; the names test filters on ("Calc",
        /// "Values").
        /// </summary>
        [MessageBusSubject("Values")]
        IObservable<int> ValueStream { get; }
        /// <summary>
        /// The test invokes this on the server's service object, and the client answers the
        /// resulting ("Calc", "Ask") request.
        /// </summary>
        Func<string, Task<int>> AskFunc { get; set; }
        /// <summary>
        /// The two argument attributes give the published content properties named "who" and
        /// "text", which the test reads by reflection.
        /// </summary>
        [MessageBusSubject(messageType: MessageType.Command)]
        [MessageBusArgument(0, "who"), MessageBusArgument(1, "text")]
        Action<string, string> TellAction { get; set; }
    }

    public interface IBusGreeterService
    {
        Task<string> HelloAsync(string name);
    }

    public interface IBusPartlyService
    {
        Task<string> PingAsync(string text);
        /// <summary>
        /// Ignored members stay off the bus, but the client object still implements them and throws
        /// NotSupportedException.
        /// </summary>
        [MessageBusSubject(ignore: true)]
        Task<string> LocalAsync(string text);
        [MessageBusSubject(ignore: true)]
        string Label { get; set; }
        [MessageBusSubject(ignore: true)]
        event EventHandler<int> Changed;
    }

    public interface IBusShareService
    {
        /// <summary>
        /// A stream whose values are lists of a nested class; the test checks that such a proxy
        /// builds and that its values arrive.
        /// </summary>
        IObservable<List<Part009PlatformMessageBusTests.BusItem>> Items { get; }
        /// <summary>
        /// A subject carries values both ways; the test checks that a value the client receives is
        /// not sent back to the server.
        /// </summary>
        ISubject<int> Shared { get; }
    }

    public class BusShareService : IBusShareService
    {
        /// <summary>
        /// Public so the test can push values that Items then streams out.
        /// </summary>
        public readonly Subject<List<Part009PlatformMessageBusTests.BusItem>> ItemValues = new Subject<List<Part009PlatformMessageBusTests.BusItem>>();
        public IObservable<List<Part009PlatformMessageBusTests.BusItem>> Items => ItemValues;
        public ISubject<int> Shared { get; } = new Subject<int>();
    }

    public class BusPartlyService : IBusPartlyService
    {
        public Task<string> PingAsync(string text) => Task.FromResult("pong:" + text);
        public Task<string> LocalAsync(string text) => Task.FromResult("local:" + text);
        public string Label { get; set; }
        public event EventHandler<int> Changed;
    }

    public class BusCalcService : IBusCalcService, IBusGreeterService
    {
        /// <summary>
        /// Command handlers write this from bus threads, and the test reads it, so every access
        /// takes a lock on the list.
        /// </summary>
        public readonly List<string> Seen = new List<string>();
        public readonly Subject<int> Values = new Subject<int>();
        public Task<int> AddAsync(int a, int b) => Task.FromResult(a + b);
        public Task<string> EchoAsync(string text) => Task.FromResult("echo:" + text);
        public int Twice(int value) => value * 2;
        public Task NoteAsync(string note) { lock (Seen) Seen.Add("note:" + note); return Task.CompletedTask; }
        /// <summary>
        /// Records whether the timeout argument is infinite, e.g. "log:l1:True".
        /// </summary>
        public void Log(string line, TimeSpan timeout) { lock (Seen) Seen.Add($"log:{line}:{timeout == Timeout.InfiniteTimeSpan}"); }
        public Task<string> WhoAsync(string hostname, TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(hostname);
        /// <summary>
        /// Completes only when the token is cancelled, so a result only comes from cancellation on
        /// the server.
        /// </summary>
        public Task HangAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.Delay(Timeout.Infinite, cancellationToken);
        /// <summary>
        /// Throws when called, before any task exists; the caller still sees
        /// MessageBusRemoteErrorException with type "InvalidOperationException" and message "bad".
        /// </summary>
        public Task FailAsync() => throw new InvalidOperationException("bad");
        public event EventHandler<string> Ticked;
        /// <summary>
        /// Lets the test raise Ticked on the server so the client's subscription can receive it.
        /// </summary>
        public void Tick(string text) => Ticked?.Invoke(this, text);
        public IObservable<int> ValueStream => Values;
        public Func<string, Task<int>> AskFunc { get; set; }
        public Action<string, string> TellAction { get; set; }
        public Task<string> HelloAsync(string name) => Task.FromResult("hello " + name);
    }

    public partial class Part009PlatformMessageBusTests
    {
        public sealed class BusItem
        {
            public string Name { get; set; }
        }

        /// <summary>
        /// Runs a server and a client in one process and one container. The test's using block
        /// disposes it, which stops both.
        /// </summary>
        private sealed class RpcHost : IAsyncDisposable
        {
            public readonly BusCalcService Service = new BusCalcService();
            public IMessageBus Server, Client;
            /// <summary>
            /// One token stops both the server and the client worker loops.
            /// </summary>
            private readonly CancellationTokenSource Stop = new CancellationTokenSource();
            private Task[] Tasks;

            /// <summary>Both sides in one container: the real service is registered after the bus, so the server gets it.</summary>
            public static async Task<RpcHost> StartAsync(Action<IServiceCollection, IConfigurationSection> useBus)
            {
                var host = new RpcHost();
                var port = FreePort();
                // The server takes a flat address list, while the client's Addresses is a list of
                // lists, hence the "0:0" key. Both point at the same loopback port.
                var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["Bus:Server:Addresses:0"] = $"tcp://127.0.0.1:{port}",
                    ["Bus:Server:HostName"] = "srv",
                    ["Bus:Client:Addresses:0:0"] = $"tcp://127.0.0.1:{port}",
                    ["Bus:Client:HostName"] = "cli",
                }).Build();
                var services = new ServiceCollection();
                services.AddLogging();
                // useBus must register exactly one server and one client module task; the Single
                // calls below fail otherwise.
                useBus(services, config.GetSection("Bus"));
                services.AddSingleton<IBusCalcService>(host.Service);
                services.AddSingleton<IBusGreeterService>(host.Service);
                var sp = services.BuildServiceProvider();

                var tasks = sp.GetServices<IModuleTask>().ToArray();
                host.Server = tasks.OfType<IMessageBusServer>().Single();
                host.Client = tasks.OfType<IMessageBusClient>().Single();
                // The server starts alone first. The client starts only once a probe connection
                // succeeds, so its first try does not hit a closed port.
                host.Tasks = new[] { ((IModuleTaskWorker)host.Server).RunAsync(host.Stop.Token) };
                await WaitListeningAsync(port);
                host.Tasks = host.Tasks.Append(((IModuleTaskWorker)host.Client).RunAsync(host.Stop.Token)).ToArray();
                // WaitAsync returns false if the client does not connect within Wait, which fails
                // the start.
                Assert.True(await host.Client.IsConnected.WaitAsync(Wait, CancellationToken.None));
                // Moves the continuation off the thread that signalled IsConnected before the test
                // starts calling.
                await Task.Yield();
                return host;
            }

            public async ValueTask DisposeAsync()
            {
                Stop.Cancel();
                // Waits at most Wait for the loops. Because of WhenAny, faults from the worker
                // tasks are not rethrown here.
                await Task.WhenAny(Task.WhenAll(Tasks), Task.Delay(Wait));
            }
        }

        // Issue 10, job 1: the generated proxy over a real server, every member shape.
        [Fact]
        public async Task Rpc_GeneratedProxyCallsTheServerService()
        {
            await using var host = await RpcHost.StartAsync((s, section) =>
                s.AddMessageBusServer<IBusCalcService>("Server").AddMessageBusServer<IBusGreeterService>("Server")
                 .AddMessageBusClient<IBusCalcService>("Client").AddMessageBusClient<IBusGreeterService>("Client")
                 .UseMessageBus(section));
            // The client object itself implements every registered client interface.
            var calc = (IBusCalcService)host.Client;

            Assert.Equal(5, await calc.AddAsync(2, 3));
            Assert.Equal("echo:hi", await calc.EchoAsync("hi"));
            Assert.Equal(42, calc.Twice(21));
            Assert.Equal("hello bob", await ((IBusGreeterService)host.Client).HelloAsync("bob"));

            // Started but not awaited, so WhoAsync below must finish while this call is still
            // pending on the server.
            var hang = calc.HangAsync(TimeSpan.FromSeconds(8), CancellationToken.None);
            Assert.Equal("srv", await calc.WhoAsync(" SRV ", TimeSpan.FromSeconds(5), CancellationToken.None));
            Assert.Equal("TaskCanceledException", (await Assert.ThrowsAsync<MessageBusRemoteErrorException>(() => hang)).ErrorType);

            var error = await Assert.ThrowsAsync<MessageBusRemoteErrorException>(() => calc.FailAsync());
            Assert.Equal("InvalidOperationException", error.ErrorType);
            Assert.Equal("bad", error.Message);

            // The 200 ms cancellation ends the call long before its one-minute timeout.
            using (var cancel = new CancellationTokenSource(200))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => calc.WhoAsync("nobody", TimeSpan.FromMinutes(1), cancel.Token));

            await calc.NoteAsync("n1");
            calc.Log("l1", TimeSpan.FromSeconds(1));
            // Polls up to 100 × 50 ms = 5 s for both commands, since their arrival order and time
            // are not fixed.
            for (var i = 0; i < 100 && host.Service.Seen.Count < 2; i++) await Task.Delay(50);
            // Sorting descending gives a fixed order, because "note:n1" sorts after "log:l1:True".
            lock (host.Service.Seen) Assert.Equal(new[] { "note:n1", "log:l1:True" }, host.Service.Seen.OrderByDescending(x => x));

            // Both subscriptions are made before the server raises anything, so neither value is
            // missed.
            var tick = Observable.FromEventPattern<string>(h => calc.Ticked += h, h => calc.Ticked -= h).Select(e => e.EventArgs).FirstAsync().ToTask();
            var value = calc.ValueStream.FirstAsync().ToTask();
            host.Service.Tick("t1");
            host.Service.Values.OnNext(7);
            Assert.Equal("t1", await Within(tick));
            Assert.Equal(7, await Within(value));
        }

        // Issue 10, jobs 2 and 3: callbacks set by the generated server publish on the bus; topic and
        // subject names come from the attributes, else from the interface and member names.
        [Fact]
        public async Task Rpc_CallbacksPublishAndNamesFollowTheRules()
        {
            var builder = new MessageBusBuilder();
            builder.AddServerService<IBusCalcService>();
            builder.AddServerService<IBusGreeterService>();
            // Only the greeter has a client proxy here; the calc side is driven through the server
            // service and raw messages.
            builder.AddClientService<IBusGreeterService>();
            await using var host = await RpcHost.StartAsync((s, section) => builder.AddMessageBus(s, section));

            // Calc comes from its attribute. The greeter has no attribute and gets the name
            // "BusGreeter" with an empty version.
            Assert.Equal(new Dictionary<string, string> { ["Calc"] = "1.0", ["BusGreeter"] = "" }, host.Client.Transports.Single().RemoteTopics);
            // Subscribed before the call so the request is seen. The subject "Hello" comes from
            // HelloAsync.
            var hello = host.Server.IncomingMessages.Where(m => m.Message.Header.Type == MessageType.Request).FirstAsync().ToTask();
            await ((IBusGreeterService)host.Client).HelloAsync("x");
            Assert.Equal(("BusGreeter", "Hello"), ((await hello).Message.Header.Topic, (await hello).Message.Header.Subject));

            // The client acts as responder and answers each Ask request with the string's length,
            // or -1 for null content, so "abc" gives 3.
            host.Client.IncomingMessages.Where(m => m.Is("Calc", "Ask", MessageType.Request))
                .Subscribe(async m => await host.Client.SendResponseAsync(m, ((string)m.Message.GetContent())?.Length ?? -1, CancellationToken.None));
            Assert.Equal(3, await Within(host.Service.AskFunc("abc")));

            var told = host.Client.IncomingMessages.Where(m => m.Is("Calc", "Tell")).Select(m => m.Message.GetContent()).FirstAsync().ToTask();
            // Invoked on the server's service; the value is published to the client as a Tell
            // command.
            host.Service.TellAction("ann", "hi");
            var content = await Within(told);
            Assert.Equal("ann", content.GetType().GetProperty("who").GetValue(content));
            Assert.Equal("hi", content.GetType().GetProperty("text").GetValue(content));

            var values = host.Client.IncomingMessages.Where(m => m.Is("Calc", "Values")).Select(m => m.Message.GetContent()).FirstAsync().ToTask();
            // Pushing into the server's subject publishes on "Values", and the raw content arrives
            // as 9.
            host.Service.Values.OnNext(9);
            Assert.Equal(9, await Within(values));
        }

        // Issue 13: an ignored member stays off the bus, yet the generated client still implements it.
        [Fact]
        public async Task Rpc_IgnoredMembersBuildInTheClientAndAreNotSupported()
        {
            var builder = new MessageBusBuilder();
            builder.AddServerService<IBusPartlyService>();
            builder.AddClientService<IBusPartlyService>();
            await using var host = await RpcHost.StartAsync((s, section) =>
            {
                builder.AddMessageBus(s, section);
                // Registered after the bus so the server resolves this instance.
                s.AddSingleton<IBusPartlyService>(new BusPartlyService());
            });
            var partly = (IBusPartlyService)host.Client;

            Assert.Equal("pong:x", await partly.PingAsync("x"));
            // Ignored members throw NotSupportedException on the client instead of sending
            // anything.
            await Assert.ThrowsAsync<NotSupportedException>(() => partly.LocalAsync("x"));
            Assert.Throws<NotSupportedException>(() => partly.Label);
        }

        // Mends: an observable of a list of nested items builds and arrives; a value a client
        // subject receives is not sent out again (else it goes back and forth without end).
        [Fact]
        public async Task Rpc_ListStreamsBuildAndSubjectsDoNotEcho()
        {
            var service = new BusShareService();
            var builder = new MessageBusBuilder();
            builder.AddServerService<IBusShareService>();
            builder.AddClientService<IBusShareService>();
            await using var host = await RpcHost.StartAsync((s, section) =>
            {
                builder.AddMessageBus(s, section);
                s.AddSingleton<IBusShareService>(service);
            });
            var share = (IBusShareService)host.Client;

            // Subscribed before the server pushes, so the first list is caught.
            var items = share.Items.FirstAsync().ToTask();
            service.ItemValues.OnNext(new List<BusItem> { new BusItem { Name = "a" } });
            Assert.Equal("a", (await Within(items)).Single().Name);

            var atServer = new List<object>();
            // Records every Shared message the server receives while the using block runs.
            using (host.Server.IncomingMessages.Where(m => m.Is("BusShare", "Shared")).Subscribe(m => { lock (atServer) atServer.Add(m.Message.GetContent()); }))
            {
                var atClient = share.Shared.FirstAsync().ToTask();
                // The server pushes 5 to the client. If the client echoed it back, 5 would show up
                // in atServer.
                service.Shared.OnNext(5);
                Assert.Equal(5, await Within(atClient));
                // The client pushes 6, which must reach the server.
                share.Shared.OnNext(6);
                bool Arrived() { lock (atServer) return atServer.Contains(6); }
                // Polls up to 5 s for 6, then waits 300 ms more so any echo has time to arrive.
                for (var i = 0; i < 100 && !Arrived(); i++) await Task.Delay(50);
                await Task.Delay(300);
            }
            // Exactly one value proves neither 5 nor 6 was sent back again.
            lock (atServer) Assert.Equal(new object[] { 6 }, atServer);
        }
    }
}
