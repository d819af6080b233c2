/*
 * Runs xUnit facts over the Platform library helpers, one area per fact: randomized exponential
 * backoff, event subscriptions and queues, exception routing and retry, header-style net values,
 * string, address, socket, task, reflection, predicate, collection, timestamp, weekday and XML
 * extensions. Each fact builds its inputs inline and asserts exact outputs. The socket facts share
 * TcpPairAsync to get a freshly connected loopback pair. The ExceptionHandler and culture facts
 * change process-wide state, so they put it back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Platform.Delays;
using Platform.Events;
using Platform.Extensions;
using Platform.Net;
using Platform.Services;
using Xunit;

namespace Platform.Tests
{
    public partial class Part001PlatformTests
    {
        // ---------- Delays ----------

        private class HighestRandom : IRandomService
        {
            /// <summary>
            /// Fixed random source. The parameterless Next and NextDouble give 0, and the bounded
            /// overloads give the top of their range, so a backoff that draws from a range always
            /// takes its largest choice and the delays become exact.
            /// </summary>
            public int Next() => 0;
            /// <summary>
            /// max - 1 is the largest value of the half-open range [0, max). With max = 4 it
            /// returns 3.
            /// </summary>
            public int Next(int max) => max - 1;
            /// <summary>
            /// The same top-of-range pick, where min is ignored because max - 1 is always the
            /// highest allowed value.
            /// </summary>
            public int Next(int min, int max) => max - 1;
            public double NextDouble() => 0;
        }

        /// <summary>
        /// Calls GetDelay count times in sequence, so the array shows how the algorithm's attempt
        /// state advances. The Range values are only a counter and are discarded.
        /// </summary>
        private static double[] Seconds(IDelayAlgorithm algorithm, int count) =>
            Enumerable.Range(0, count).Select(_ => algorithm.GetDelay().TotalSeconds).ToArray();

        [Fact]
        public void Backoff_DoublesUpToEightSlotsAndRestartsOnStart()
        {
            // With the highest pick every time, the delays double from 1 second and stop at 128.
            // That gives eight growing values, after which every delay repeats the cap.
            var backoff = new ExponentialBackoffDelayAlgorithm(new HighestRandom());
            Assert.Equal(new double[] { 1, 2, 4, 8, 16, 32, 64, 128, 128, 128 }, Seconds(backoff, 10));
            // Start resets the attempt count, so the next delay falls back to the first value of 1
            // second.
            backoff.Start();
            Assert.Equal(1, backoff.GetDelay().TotalSeconds);
        }

        [Fact]
        public void Backoff_ClampsToSlotsAndDelays()
        {
            // MinimumDelay and MaximumDelay clamp the computed values. 1 rises to 2, then 2, 4 and
            // 8 pass unchanged, and 16 and 32 are cut to 10.
            var clamped = new ExponentialBackoffDelayAlgorithm(new HighestRandom(), new ExponentialBackoffDelaySettings { MinimumDelay = TimeSpan.FromSeconds(2), MaximumDelay = TimeSpan.FromSeconds(10) });
            Assert.Equal(new double[] { 2, 2, 4, 8, 10, 10 }, Seconds(clamped, 6));
            // Limiting the slots to 2..3 makes the expected delays start at 2 seconds and stop
            // growing at 4.
            var capped = new ExponentialBackoffDelayAlgorithm(new HighestRandom(), new ExponentialBackoffDelaySettings { MinimumSlot = 2, MaximumSlot = 3 });
            Assert.Equal(new double[] { 2, 4, 4 }, Seconds(capped, 3));
            // With the default random source the values vary, so only the range is checked: each
            // of 20 delays must lie between 1 and 128 seconds inclusive.
            var real = new ExponentialBackoffDelayAlgorithm();
            Assert.All(Seconds(real, 20), s => Assert.InRange(s, 1, 128));
        }

        // ---------- Events ----------

        private class QueuedArgs : EventArgs { public int N; }
        /// <summary>
        /// Each fact has its own EventArgs type because, as the queue fact shows, an event raised
        /// on one EventSubscription&lt;T&gt; reaches listeners attached through another of the same
        /// T. Separate types keep facts from seeing each other's events.
        /// </summary>
        private class DisposedArgs : EventArgs { }

        [Fact]
        public void EventQueue_ReceivesEventsRaisedThroughAnySubscriptionInOrder()
        {
            // The queue is fed by one subscription while the events are raised on a different
            // instance, so the assertions depend on subscriptions of one argument type sharing
            // listeners.
            using (var queue = new EventQueue<QueuedArgs>(new EventSubscription<QueuedArgs>()))
            {
                var raiser = new EventSubscription<QueuedArgs>();
                raiser.RaiseEvent(this, new QueuedArgs { N = 1 });
                raiser.RaiseEvent(this, new QueuedArgs { N = 2 });
                // TryTake waits up to its timeout. Both events arrive in the order raised, N = 1
                // then N = 2.
                Assert.True(queue.TryTake(out var first, TimeSpan.FromSeconds(5), CancellationToken.None));
                Assert.True(queue.TryTake(out var second, TimeSpan.FromSeconds(5), CancellationToken.None));
                Assert.Equal(new[] { 1, 2 }, new[] { first.N, second.N });
                // With the queue drained, a 20 ms wait returns false instead of blocking.
                Assert.False(queue.TryTake(out _, TimeSpan.FromMilliseconds(20), CancellationToken.None));
                // An already-cancelled token makes TryTake throw OperationCanceledException well
                // before its 5 second timeout.
                Assert.Throws<OperationCanceledException>(() => queue.TryTake(out _, TimeSpan.FromSeconds(5), new CancellationToken(true)));
            }
            // Raising after the queue has been disposed must finish without an exception.
            new EventSubscription<QueuedArgs>().RaiseEvent(this, new QueuedArgs { N = 3 });
        }

        [Fact]
        public void EventSubscription_DisposeRemovesOnlyItsOwnHandlers()
        {
            // hits uses place values so the total shows which handlers ran: 1 and 100 belong to a,
            // 10 to b.
            var hits = 0;
            var a = new EventSubscription<DisposedArgs>();
            var b = new EventSubscription<DisposedArgs>();
            a.Raised += (s, e) => hits += 1;
            b.Raised += (s, e) => hits += 10;
            a.Raised += (s, e) => hits += 100;
            // Disposing a drops both of its handlers, worth 1 and 100, while b's handler stays
            // attached.
            a.Dispose();
            // Only b's handler runs here, adding 10.
            b.RaiseEvent(this, new DisposedArgs());
            b.Dispose();
            // b is disposed now, so this raise reaches no handler and hits stays at 10.
            b.RaiseEvent(this, new DisposedArgs());
            Assert.Equal(10, hits);
        }

        // ---------- ExceptionHandler and event args ----------

        [Fact]
        public void ExceptionHandler_RoutesCaughtAndIgnoredExceptions()
        {
            // The sender is recorded with each exception, so the assertion also checks the source
            // string passed to Catch.
            var caught = new List<(object, Exception)>();
            var ignored = new List<Exception>();
            ErrorEventHandler onCaught = (s, e) => caught.Add((s, e.GetException()));
            ErrorEventHandler onIgnored = (s, e) => ignored.Add(e.GetException());
            // Exception and Ignored are static events, so the handlers are removed in finally to
            // keep them out of other facts.
            ExceptionHandler.Exception += onCaught;
            ExceptionHandler.Ignored += onIgnored;
            try
            {
                var boom = new ErrorCodeException(42, "boom");
                // A throwing action makes Catch return false and raise Exception with the source
                // as sender, without rethrowing.
                Assert.False(ExceptionHandler.Catch("source", () => throw boom));
                // An action that completes returns true and raises nothing.
                Assert.True(ExceptionHandler.Catch("source", () => { }));
                var gate = new object();
                // The action throws unless the current thread holds the gate's monitor, so a true
                // result shows LockAndCatch runs it inside the lock.
                Assert.True(ExceptionHandler.LockAndCatch(gate, () => { if (!Monitor.IsEntered(gate)) throw new Exception("not locked"); }));
                var quiet = new RemoteException("Remote.Type", "quiet");
                // Ignore swallows the exception and reports it through Ignored rather than
                // Exception.
                ExceptionHandler.Ignore("source", () => throw quiet);
                // Only the first Catch reached the Exception event, because the other two actions
                // completed normally.
                Assert.Equal(new[] { ((object)"source", (Exception)boom) }, caught);
                // ErrorCodeException keeps the code given to its constructor.
                Assert.Equal(42, ((ErrorCodeException)caught[0].Item2).Code);
                Assert.Same(quiet, Assert.Single(ignored));
            }
            finally
            {
                ExceptionHandler.Exception -= onCaught;
                ExceptionHandler.Ignored -= onIgnored;
            }
        }

        [Fact]
        public void ExceptionHandler_RetryReturnsFirstSuccessOrRethrowsLastFailure()
        {
            var calls = 0;
            // calls becomes 1 and then 2, both below 3, so those calls throw. The third call
            // returns 3, and that value is Retry's result with three attempts.
            Assert.Equal(3, ExceptionHandler.Retry(3, 1, () => ++calls < 3 ? throw new IOException() : calls));
            calls = 0;
            // When every attempt fails, the last IOException escapes and the action has run
            // exactly the attempt count, 2 times.
            Assert.Throws<IOException>(() => ExceptionHandler.Retry(2, 1, () => { calls++; throw new IOException(); }));
            Assert.Equal(2, calls);
        }

        [Fact]
        public void GenericEventArgs_ConvertBothWaysWithNullAsNull()
        {
            // Implicit conversions wrap a value into GenericEventArgs and unwrap it again.
            GenericEventArgs<string> args = "v";
            string value = args;
            Assert.Equal("v", value);
            // A null string converts to a null args object, not to one holding null. A null args
            // object converts back to a null string.
            GenericEventArgs<string> none = (string)null;
            string nothing = (GenericEventArgs<string>)null;
            Assert.Null(none);
            Assert.Null(nothing);
        }

        // ---------- Net values ----------

        private class TokenList : NetValue
        {
            /// <summary>
            /// Items starts empty, so OnEncode writes nothing until a fact assigns items.
            /// </summary>
            public string[] Items = new string[0];
            public TokenList() { }
            /// <summary>
            /// Builds a value from its text form. The NetValue fact compares such values with
            /// IsMatch.
            /// </summary>
            public TokenList(string source) : base(source) { }
            protected override void OnEncode(NetStringWriter writer)
            {
                for (int i = 0; i < Items.Length; i++)
                {
                    // ';' goes before every item but the first. Each item is written bare when it
                    // is a token, otherwise as a quoted string.
                    if (i > 0) writer.Write(';');
                    writer.WriteTokenOrQuotedString(Items[i]);
                }
            }
        }

        /// <summary>
        /// A second NetValue type with no encoder of its own, used to show that IsMatch also takes
        /// the runtime type into account.
        /// </summary>
        private class OtherValue : NetValue
        {
            public OtherValue(string source) : base(source) { }
        }

        [Fact]
        public void NetValue_EncodesTokensOrQuotedStringsAndCachesEncode()
        {
            // 'abc' is a token and is written bare. 'a b' contains a space, which is not a token
            // character, so it is quoted.
            var value = new TokenList { Items = new[] { "abc", "a b" } };
            Assert.Equal("abc;\"a b\"", value.ToString());
            value.Items = new[] { "x-y.z" };
            Assert.Equal("x-y.z", value.ToString());
            // Encode is first called here, after ToString has already tracked one change of Items.
            Assert.Equal("x-y.z", value.Encode());
            value.Items = new[] { "changed" };
            // Encode returns the text cached by the earlier call even though Items now holds
            // 'changed'.
            Assert.Equal("x-y.z", value.Encode());
            // A TokenList parsed from the cached text matches, but an OtherValue with identical
            // text does not, so the type takes part in the match.
            Assert.True(new TokenList("x-y.z").IsMatch(value));
            Assert.False(new OtherValue("x-y.z").IsMatch(value));
            // The listed punctuation, digits and letters all count as token characters, but a
            // comma does not.
            Assert.True(NetValue.IsToken("!#$%&'*+-.^_`|~09az"));
            Assert.False(NetValue.IsToken("a,b"));
            // Inside the quotes, each double quote and each backslash of the value gets a
            // preceding backslash.
            Assert.Equal("\"say \\\"hi\\\" \\\\o/\"", new TokenList { Items = new[] { "say \"hi\" \\o/" } }.ToString());
        }

        [Fact]
        public void NetStringWriter_WritesHttpDates()
        {
            var writer = new NetStringWriter();
            var date = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            // Both date writers return the formatted text in the HTTP-date and RFC 850 layouts.
            // The final ToString holding only 'a=1' shows they do not append to the writer.
            Assert.Equal("Thu, 02 Jan 2020 03:04:05 GMT", writer.WriteDateTimeHttp(date));
            Assert.Equal("Thursday, 02-Jan-20 03:04:05 UTC", writer.WriteDateTimeRfc850(date));
            writer.WriteFormat("{0}={1}", "a", 1);
            // A null value writes nothing, so the buffer stays 'a=1'.
            writer.WriteTokenOrQuotedString(null);
            Assert.Equal("a=1", writer.ToString());
        }

        // ---------- Strings ----------

        [Fact]
        public void Strings_EncodeDecodeSplitTruncateAndReplace()
        {
            // With true, '+' decodes to a space just as %20 does.
            Assert.Equal("a b c", "a%20b+c".UriDecode(true));
            // The expected text writes the space as '+' and escapes the literal '+' as %2B, so the
            // two stay distinct when decoded.
            Assert.Equal("a+b%2Bc", "a b+c".UriEncode("abc+", true));
            Assert.Equal("a\\\"<\\/b\\n\\u0001", "a\"</b\n\u0001".EncodeJsonString());
            // Both the path separator and the NUL character become '_'.
            Assert.Equal("a_b_c", "a/b\0c".MakeValidFileName());
            // A CRLF pair and a lone CR each become one space.
            Assert.Equal("a b c", "a\r\nb\rc".ReplaceNewLines());
            // The comparison trims both sides and ignores case.
            Assert.True(" A ".IsEqualToAfterTrim("a"));
            // SplitOnce splits only at the first '=', so later ones stay in the second part.
            Assert.Equal(new[] { "k", "v=w" }, "k=v=w".SplitOnce('='));
            // The key is trimmed but the value keeps its leading space.
            var pair = " k : v".SplitKeyAndValue(':');
            Assert.Equal(("k", " v"), (pair.Key, pair.Value));
            // true drops the empty line between the two CRLFs. The remaining lines are trimmed in
            // the fact because ' b' keeps its space.
            Assert.Equal(new[] { "a", "b" }, "a\r\n\r\n b".SplitLines(true).Select(l => l.Trim()));
            // The first item gets the formatted '1. ' prefix, and the next line is indented by the
            // same three characters.
            Assert.Equal(new[] { "1. a", "   b" }, new[] { "a", "b" }.FormatList("{0}. ", 1));
            // Truncate(5) limits the total length including the '...' marker: two source
            // characters plus three dots. A string within the limit comes back unchanged.
            Assert.Equal("ab...", "abcdefgh".Truncate(5));
            Assert.Equal("abc", "abc".Truncate(5));
            // Known names are replaced and '\{' keeps {x} literal. The unknown {missing} is
            // removed while the space before it stays, giving 'Bob, {x} !'.
            Assert.Equal("Hi Bob, {x} !", "Hi {name}, \\{x} {missing}!".ReplaceVariables(new Dictionary<string, string> { ["name"] = "Bob" }));
            // Replacements are expanded again, so {a} becomes {b} and then B. {k} resolves to null
            // and is left as written.
            Assert.Equal("[B] {k}", "[{a}] {k}".ReplaceVariables(k => k == "a" ? "{b}" : k == "b" ? "B" : null, null));
            var builder = new StringBuilder("head\r\nbody");
            // SearchAfter returns the index just past the separator: 'head' is 4 characters and
            // CRLF adds 2, giving 6.
            Assert.Equal(6, builder.SearchAfter("\r\n"));
            // TakePart returns the text before the separator and removes both that text and the
            // separator from the builder.
            Assert.Equal("head", builder.TakePart("\r\n"));
            Assert.Equal("body", builder.ToString());
            // Returns the index of the first character outside the given set: two spaces, then 'x'
            // at index 2.
            Assert.Equal(2, "  x".IndexOfOther(" "));
        }

        [Fact]
        public void Strings_RejectBrokenEscapesAndEndlessVariables()
        {
            // A truncated escape and non-hex digits after '%' are both rejected with an exception.
            Assert.ThrowsAny<Exception>(() => "%4".UriDecode(false));
            Assert.ThrowsAny<Exception>(() => "%zz".UriDecode(false));
            // A variable that expands to itself never settles, so ReplaceVariables stops with
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => "{a}".ReplaceVariables(k => "{a}"));
            // 150 separate variables, each replaced once, complete normally, giving 150 x
            // characters.
            Assert.Equal(new string('x', 150), string.Concat(Enumerable.Repeat("{a}", 150)).ReplaceVariables(k => "x"));
            // The base-36 text is too long for int and for ushort, so both conversions return null
            // instead of a wrapped number.
            Assert.Null("3w5e11264sgsn".ToInt32(36));
            Assert.Null("3w5e11264sgsn".ToUInt16(36));
        }

        [Fact]
        public void Strings_PatternMatch()
        {
            // '*' matches any run of characters and '?' exactly one. true makes the match
            // case-insensitive, so 'ABC' fits 'a*c'.
            Assert.True("a.txt".PatternMatch("*.txt", false));
            Assert.True("ABC".PatternMatch("a*c", true));
            Assert.True("abc".PatternMatch("a?c", false));
            Assert.True("abc".PatternMatch("a*", false));
            // The literal after '*' must match the end, so 'abd' does not fit 'a*c'.
            Assert.False("abd".PatternMatch("a*c", false));
        }

        // ---------- IP addresses, endpoints, NICs, MACs ----------

        [Fact]
        public async Task Addresses_ParseAndClassify()
        {
            // IPv6, IPv4-mapped IPv6 and IPv4 text all parse to the same address IPAddress.Parse
            // gives.
            Assert.Equal(IPAddress.Parse("1::2"), "1::2".ToIPAddress());
            Assert.Equal(IPAddress.IPv6Loopback, "::1".ToIPAddress());
            Assert.Equal(IPAddress.Parse("::ffff:1.2.3.4"), "::ffff:1.2.3.4".ToIPAddress());
            Assert.Equal(IPAddress.Parse("10.1.2.3"), "10.1.2.3".ToIPAddress());
            // An octet above 255 and an empty string both yield the supplied default.
            Assert.Equal(IPAddress.None, "1.2.3.256".ToIPAddress(IPAddress.None));
            Assert.Equal(IPAddress.None, "".ToIPAddress(IPAddress.None));
            Assert.True(IPAddress.Parse("224.0.0.1").IsMulticast());
            // Broadcast is not unicast but loopback is. Loopback is still refused for binding,
            // while a 10.x address is accepted.
            Assert.False(IPAddress.Broadcast.IsUnicast());
            Assert.True(IPAddress.Loopback.IsUnicast());
            Assert.False(IPAddress.Loopback.IsValidForBinding());
            Assert.True(IPAddress.Parse("10.0.0.1").IsValidForBinding());

            var fallback = new IPEndPoint(IPAddress.Any, 81);
            // A bare address takes the port of the fallback endpoint, and text with a port parses
            // on its own.
            Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.1"), 81), "10.0.0.1".ToIPEndPoint(fallback));
            Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.1"), 82), "10.0.0.1:82".ToIPEndPoint());
            // An unparsable port returns the fallback object itself. With no port and no fallback
            // the result is null.
            Assert.Same(fallback, "10.0.0.1:x".ToIPEndPoint(fallback));
            Assert.Null("10.0.0.1".ToIPEndPoint());

            var endpoints = await new[] { "tcp://127.0.0.1:6001", "tcp://[::1]", "http://10.0.0.1", "tcp://127.0.0.1:6001" }.ToIPEndPointsAsync("tcp", 6000, CancellationToken.None);
            Assert.Equal(new[] { new IPEndPoint(IPAddress.Loopback, 6001), new IPEndPoint(IPAddress.IPv6Loopback, 6000) }, endpoints);
        }

        [Fact]
        public void Interfaces_FindLoopbackAndFormatMacs()
        {
            // These checks expect the host to have a loopback interface carrying 127.0.0.1.
            Assert.Contains(IPAddress.Loopback, NetworkInterfaceExtensions.GetAllIpAddresses());
            var loopback = NetworkInterfaceExtensions.GetInterfaceFromIpAddress(IPAddress.Loopback);
            Assert.NotNull(loopback);
            Assert.Contains(IPAddress.Loopback, loopback.GetAllIpAddresses());
            // The loopback interface is not reported as an enabled wired interface.
            Assert.False(loopback.IsEnabledAndWired());
            Assert.NotNull(NetworkInterfaceExtensions.GetPhysicalAddressFromIpAddress(IPAddress.Loopback));
            var info = NetworkInterfaceExtensions.GetUnicastAddresses().First(a => a.Address.Equals(IPAddress.Loopback));
            Assert.True(info.IsAddressWithinSubnet(IPAddress.Parse("127.1.2.3")));
            Assert.False(info.IsAddressWithinSubnet(IPAddress.Parse("10.1.2.3")));
            // Asking the loopback interface by name for an IPv4 address gives IPAddress.None.
            Assert.Equal(IPAddress.None, NetworkInterfaceExtensions.GetIpAddressFromInterface(loopback.Name, AddressFamily.InterNetwork));

            // Both '-' and ':' separated text parse. 'X:' gives upper-case hex with ':' between
            // bytes, and the culture argument does not change the output.
            var mac = "00-1a-2b-3c-4d-5e".ToPhysicalAddress();
            Assert.Equal("00:1A:2B:3C:4D:5E", mac.ToString("X:", null));
            Assert.Equal("00:1A:2B:3C:4D:5E", mac.ToString("X:", CultureInfo.InvariantCulture));
            // 'x' gives lower-case hex with no separator.
            Assert.Equal("001a2b3c4d5e", "00:1A:2B:3C:4D:5E".ToPhysicalAddress().ToString("x", null));
            // Three bytes do not form a MAC, so the supplied default object is returned.
            Assert.Same(PhysicalAddressExtensions.None, "00-1a-2b".ToPhysicalAddress(PhysicalAddressExtensions.None));
            // An unknown format letter throws ArgumentException.
            Assert.Throws<ArgumentException>(() => mac.ToString("Y", null));
        }

        // ---------- Sockets ----------

        private static async Task<(Socket client, Socket server)> TcpPairAsync()
        {
            // Binds to port 0 so the OS picks a free port, and starts accepting before connecting.
            // Disposing the listener afterwards does not close the accepted socket, so the caller
            // owns and disposes both returned ends.
            using (var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                listener.Listen(1);
                var accept = listener.AcceptAsync();
                var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                await client.ConnectAsync((IPEndPoint)listener.LocalEndPoint, TimeSpan.FromSeconds(10));
                return (client, await accept);
            }
        }

        [Fact]
        public async Task Sockets_SendAndReceiveOverLoopback()
        {
            var (client, server) = await TcpPairAsync();
            using (client)
            using (server)
            {
                // The timed send reports all 3 bytes sent.
                Assert.Equal(3, await client.SendAsync(new byte[] { 1, 2, 3 }, 0, 3, SocketFlags.None, TimeSpan.FromSeconds(10)));
                var buffer = new byte[3];
                // TCP may hand over fewer bytes per receive than asked, so the loop advances the
                // offset and shrinks the count until all 3 have arrived.
                for (int read = 0; read < 3;)
                    read += await Within(server.ReceiveAsync(buffer, read, 3 - read, SocketFlags.None, CancellationToken.None));
                Assert.Equal(new byte[] { 1, 2, 3 }, buffer);
            }

            using (var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                // Nothing has been sent yet, so the 100 ms receive ends with TimeoutException
                // instead of blocking.
                Assert.Throws<TimeoutException>(() => udp.ReceiveFrom(new byte[8], 0, 8, SocketFlags.None, ref from, 100));
                // The socket sends one byte to its own bound endpoint, then receives it, and from
                // is set to that same endpoint.
                Assert.Equal(1, udp.SendTo(new byte[] { 7 }, 0, 1, SocketFlags.None, udp.LocalEndPoint, 1000));
                Assert.Equal(1, udp.ReceiveFrom(new byte[8], 0, 8, SocketFlags.None, ref from, 5000));
                Assert.Equal(udp.LocalEndPoint, from);
            }
        }

        [Fact]
        public async Task Sockets_AsyncTimeoutAndCancellationEndPendingReceive()
        {
            var buffer = new byte[4];
            // Each case takes a new connected pair, so no receive left over from an earlier case
            // can affect the next.
            var (client, server) = await TcpPairAsync();
            using (client)
            using (server)
                await Assert.ThrowsAsync<TimeoutException>(() => Within(server.ReceiveAsync(buffer, 0, 4, SocketFlags.None, TimeSpan.FromMilliseconds(200))));

            (client, server) = await TcpPairAsync();
            using (client)
            using (server)
            using (var cancel = new CancellationTokenSource(200))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Within(server.ReceiveAsync(buffer, 0, 4, SocketFlags.None, TimeSpan.FromSeconds(60), cancel.Token)));

            (client, server) = await TcpPairAsync();
            using (client)
            using (server)
            using (var cancel = new CancellationTokenSource(200))
            {
                // The token-only overload must also end once the token fires: the receive finishes
                // before the 10 second delay, and not successfully.
                var receive = server.ReceiveAsync(buffer, 0, 4, SocketFlags.None, cancel.Token);
                Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(TimeSpan.FromSeconds(10))));
                Assert.False(receive.IsCompletedSuccessfully);
            }
        }

        [Fact]
        public async Task Sockets_AsyncTimeoutAndCancellationEndPendingAcceptAndSend()
        {
            using (var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                listener.Listen(1);
                // No client connects, so the 200 ms timeout ends the accept.
                await Assert.ThrowsAsync<TimeoutException>(() => Within(listener.AcceptAsync(TimeSpan.FromMilliseconds(200))));
            }
            using (var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            using (var cancel = new CancellationTokenSource(200))
            {
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                listener.Listen(1);
                // Cancellation after 200 ms ends the accept before its 60 second timeout.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Within(listener.AcceptAsync(TimeSpan.FromSeconds(60), cancel.Token)));
            }

            // The peer reads nothing, so a send far larger than the socket buffers stays pending.
            var buffer = new byte[64 << 20];
            // The buffer is 64 << 20 = 67,108,864 bytes. The timed send stops after 200 ms with
            // TimeoutException, and the next one ends through its token before the 60 second
            // timeout.
            var (client, server) = await TcpPairAsync();
            using (client)
            using (server)
                await Assert.ThrowsAsync<TimeoutException>(() => Within(client.SendAsync(buffer, 0, buffer.Length, SocketFlags.None, TimeSpan.FromMilliseconds(200))));

            (client, server) = await TcpPairAsync();
            using (client)
            using (server)
            using (var cancel = new CancellationTokenSource(200))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Within(client.SendAsync(buffer, 0, buffer.Length, SocketFlags.None, TimeSpan.FromSeconds(60), cancel.Token)));
        }

        [Fact]
        public async Task Sockets_SetKeepAlive()
        {
            var (client, server) = await TcpPairAsync();
            using (client)
            using (server)
            {
                // SetKeepAlive takes milliseconds while the TCP options read back in seconds, so
                // 30000 becomes 30 and 10000 becomes 10.
                client.SetKeepAlive(true, 30000, 10000);
                Assert.NotEqual(0, (int)client.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive));
                Assert.Equal(30, (int)client.GetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime));
                Assert.Equal(10, (int)client.GetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval));
                // Turning keep-alive off needs no timings and clears the socket-level option.
                client.SetKeepAlive(false);
                Assert.Equal(0, (int)client.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive));
            }
        }

        // ---------- Tasks, Rx, wait handles, regex, locks ----------

        private static async Task<int> WaitForever(CancellationToken token)
        {
            // Completes only through cancellation, so the task ends Canceled once the token fires.
            await Task.Delay(Timeout.Infinite, token);
            return 0;
        }

        [Fact]
        public async Task TaskHelpers_TimeoutCancelAndFirstMatchingResult()
        {
            // On a plain Task, WithTimeout returns whether it finished in time: false for a 10
            // second delay cut at 50 ms, true for a task already complete.
            Assert.False(await Task.Delay(10000).WithTimeout(TimeSpan.FromMilliseconds(50)));
            Assert.True(await Task.CompletedTask.WithTimeout(TimeSpan.FromSeconds(10)));
            // On Task<T> an overrun throws TimeoutException instead, and a ready result passes
            // through.
            await Assert.ThrowsAsync<TimeoutException>(() => new TaskCompletionSource<int>().Task.WithTimeout(TimeSpan.FromMilliseconds(50)));
            Assert.Equal(7, await Task.FromResult(7).WithTimeout(TimeSpan.FromSeconds(10)));
            Assert.Equal(7, await Task.FromResult(7).WithCancellation(CancellationToken.None));
            // Cancelling after 50 ms ends the 10 second delay with an OperationCanceledException.
            using (var cancel = new CancellationTokenSource(50))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Task.Delay(10000).WithCancellation(cancel.Token));

            using (var rest = new CancellationTokenSource())
            {
                var tasks = new[] { WaitForever(rest.Token), Task.FromResult(5), WaitForever(rest.Token) };
                // The task with result 5 matches, so WhenAnyResult returns true and cancels rest,
                // which ends both endless tasks as Canceled.
                Assert.True(await tasks.WhenAnyResult(r => r == 5, rest));
                Assert.True(tasks[0].IsCanceled && tasks[2].IsCanceled);
            }
            // No result matches 5, so the answer is false.
            Assert.False(await new[] { Task.FromResult(1) }.WhenAnyResult(r => r == 5, new CancellationTokenSource()));

            // Tasks that end cancelled or faulted have no result; the others are still waited for, then cancelled.
            using (var rest = new CancellationTokenSource())
            {
                var later = new TaskCompletionSource<int>();
                var tasks = new[] { Task.FromCanceled<int>(new CancellationToken(true)), Task.FromException<int>(new IOException()), later.Task, WaitForever(rest.Token) };
                // The cancelled and faulted tasks give no result. Completing later with 5 makes
                // the answer true, and the still-waiting task is then cancelled through rest.
                var any = tasks.WhenAnyResult(r => r == 5, rest);
                later.SetResult(5);
                Assert.True(await Within(any));
                Assert.True(tasks[3].IsCanceled);
            }
        }

        [Fact]
        public async Task TaskHelpers_WaitHandlesRegexAndLocks()
        {
            using (var signal = new ManualResetEvent(false))
            using (var cancel = new CancellationTokenSource(50))
            {
                // The unset event times out after 50 ms, giving false.
                Assert.False(await signal.WaitOneAsync(50, CancellationToken.None));
                // With no timeout given, the token cancelling after 50 ms ends the wait with
                // OperationCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => signal.WaitOneAsync(cancel.Token));
                signal.Set();
                // Once the event is set, the wait returns true.
                Assert.True(await signal.WaitOneAsync(TimeSpan.FromSeconds(10), CancellationToken.None));
            }

            // Each digit match is replaced through the async callback, and '22' gives two matches,
            // hence <2><2>.
            var replaced = await new Regex(@"\d").ReplaceAsync("a1b22c", async (m, ct) => "<" + m.Value + ">");
            Assert.Equal("a<1>b<2><2>c", replaced);

            using (var rw = new ReaderWriterLockSlim())
            {
                // Read, UpgradableRead and Write return disposables that hold the lock until the
                // using ends. The write lock is taken inside the upgradable read, the order
                // ReaderWriterLockSlim allows for an upgrade.
                using (rw.Read()) Assert.Equal(1, rw.CurrentReadCount);
                using (rw.UpgradableRead())
                using (rw.Write())
                    Assert.True(rw.IsUpgradeableReadLockHeld && rw.IsWriteLockHeld);
                // After both usings end, no lock mode is held.
                Assert.False(rw.IsReadLockHeld || rw.IsUpgradeableReadLockHeld || rw.IsWriteLockHeld);
            }
        }

        // ---------- Reflection ----------

        private class Inner { public string Name { get; set; } = "n"; }
        /// <summary>
        /// Secret is private and declared on the base class, so InvokeMethod has to look past the
        /// members Item declares to find it.
        /// </summary>
        private class BaseItem { private string Secret(string x) => "secret " + x; }
        private class Item : BaseItem
        {
            public Inner I { get; set; } = new Inner();
            /// <summary>
            /// A private instance field, read through GetFieldValue.
            /// </summary>
            private int hidden = 5;
            /// <summary>
            /// A static property, read through the type rather than an instance.
            /// </summary>
            public static int Shared { get; set; } = 9;
        }
        private enum Color { Red }

        [Fact]
        public void Reflection_WalksDottedPathsAndInheritedMembers()
        {
            var item = new Item();
            Assert.Equal("n", item.GetPropertyValue("I.Name"));
            item.SetPropertyValue("I.Name", "m");
            Assert.Equal("m", item.I.Name);
            Assert.Equal(5, item.GetFieldValue("hidden"));
            Assert.Equal(9, typeof(Item).GetPropertyValue("Shared"));
            Assert.Equal("secret x", item.InvokeMethod("Secret", "x"));
            // A missing segment in a path throws MissingMemberException, and a missing method
            // throws MissingMethodException.
            Assert.Throws<MissingMemberException>(() => item.GetPropertyValue("I.Missing"));
            Assert.Throws<MissingMethodException>(() => item.InvokeMethod("Missing"));
            // GetFullPath equals Assembly.Location, and GetFolder equals its directory.
            Assert.Equal(typeof(Item).Assembly.Location, typeof(Item).Assembly.GetFullPath());
            Assert.Equal(Path.GetDirectoryName(typeof(Item).Assembly.Location), typeof(Item).Assembly.GetFolder());
        }

        [Fact]
        public void Reflection_IsSimpleType()
        {
            // Primitives, their nullable forms, enums, Guid, string, DBNull and nullable TimeSpan
            // count as simple.
            foreach (var simple in new[] { typeof(int), typeof(int?), typeof(Color), typeof(Guid), typeof(string), typeof(DBNull), typeof(TimeSpan?) })
                Assert.True(simple.IsSimpleType(), simple.Name);
            // object, classes and arrays, even arrays of int, do not count as simple.
            foreach (var complex in new[] { typeof(object), typeof(Item), typeof(int[]), typeof(Item[]) })
                Assert.False(complex.IsSimpleType(), complex.Name);
        }

        // ---------- Predicates ----------

        [Fact]
        public void Predicates_ComposeIntoOneLambda()
        {
            // The lambdas use different parameter names, so combining them must bring every body
            // onto one parameter. The single Parameters entry checks that.
            Expression<Func<int, bool>> above2 = x => x > 2, below5 = y => y < 5, is9 = z => z == 9;
            var between = above2.And(below5).Compile();
            // 2 fails x > 2, 3 passes both tests, and 6 fails y < 5.
            Assert.Equal(new[] { false, true, false }, new[] { 2, 3, 6 }.Select(between));
            var either = above2.And(below5).Or(is9);
            Assert.Single(either.Parameters);
            // (x > 2 && x < 5) || x == 9 over 0..11 yields 3, 4 and 9.
            Assert.Equal(new[] { 3, 4, 9 }, Enumerable.Range(0, 12).Where(either.Compile()));
            // Null operands are skipped, so with below5 as the only non-null operand And returns
            // that same instance.
            Assert.Same(below5, ((Expression<Func<int, bool>>)null).And(null, below5));
            // False is the neutral start for Or and True for And: False Or (v == 1) keeps only 1,
            // and True And False is false.
            Assert.Equal(new[] { 1 }, new[] { 1, 2 }.Where(DynamicLinqFilter.False<int>().Or(DynamicLinqFilter.Start<int>(v => v == 1)).Compile()));
            Assert.False(DynamicLinqFilter.True<int>().And(DynamicLinqFilter.False<int>()).Compile()(1));
        }

        // ---------- Collections ----------

        [Fact]
        public void Collections_DefaultsSingularsPrefixesAndShifts()
        {
            // An empty input returns the given default.
            Assert.Equal(-1, new int[0].MinOrDefault(-1));
            Assert.Equal(3, new[] { 3, 9 }.MinOrDefault(-1));
            // The selector is applied before comparing, so lengths 3 and 1 become 9 and 3, and the
            // result is 9.
            Assert.Equal(9, new[] { "aaa", "a" }.MaxOrDefault(s => s.Length * 3, 0));
            Assert.Equal("b", new[] { "a", "b" }.SingularOrDefault(s => s == "b"));
            // SingularOrDefault gives null both when two items match and when none do.
            Assert.Null(new[] { "b", "b" }.SingularOrDefault(s => s == "b"));
            Assert.Null(new string[0].SingularOrDefault());
            // Nulls are dropped and duplicates keep their first position, so the result is b then
            // a.
            Assert.Equal("b,a", new[] { "b", null, "a", "b" }.JoinDistinct(","));
            // Ignoring case, 'Abc' and 'abd' share two letters and the expected prefix is 'AB'.
            // Case-sensitive, 'A' and 'a' already differ, giving an empty prefix.
            Assert.Equal("AB", new[] { "Abc", "abd" }.LongestCommonPrefix(true));
            Assert.Equal("", new[] { "Abc", "abd" }.LongestCommonPrefix(false));
            // Shift(1) rotates right by one, so abc becomes cab. Shift(-4) rotates left by 4,
            // which for length 3 equals 1, giving bca.
            Assert.Equal("cab", new string(new[] { 'a', 'b', 'c' }.Shift(1)));
            Assert.Equal("bca", new string(new[] { 'a', 'b', 'c' }.Shift(-4)));
            var seen = new List<int>();
            new[] { 1, 2 }.ForEach(seen.Add);
            Assert.Equal(new[] { 1, 2 }, seen);
        }

        // ---------- Rowversion, weekdays, XML ----------

        [Fact]
        public void Timestamps_RoundTripThroughDecimalAndCompare()
        {
            // Bytes are read big-endian: a 1 in the seventh of eight bytes is 256, and 256
            // converts back to the same array.
            Assert.Equal(256m, new byte[] { 0, 0, 0, 0, 0, 0, 1, 0 }.AsVersion());
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 1, 0 }, 256m.AsTimestamp());
            // A single byte is treated as the most significant of eight, so {1} is 1 << 56.
            Assert.Equal((decimal)(1UL << 56), new byte[] { 1 }.AsVersion());
            // Eight 0xFF bytes give ulong.MaxValue, which decimal holds exactly.
            Assert.Equal(ulong.MaxValue, (ulong)Enumerable.Repeat((byte)255, 8).ToArray().AsVersion());
            // Compare goes from the first byte, so 0 against 1 gives -1.
            Assert.Equal(-1, new byte[] { 0, 1 }.Compare(new byte[] { 1, 0 }));
            // Trailing zero bytes make no difference, so {1} equals {1, 0, 0}.
            Assert.Equal(0, new byte[] { 1 }.Compare(new byte[] { 1, 0, 0 }));
            Assert.Throws<ArgumentNullException>(() => ((byte[])null).AsVersion());
        }

        [Fact]
        public void Weekdays_CollapseRunsOfThreeOrMore()
        {
            // The day abbreviations follow the current UI culture, so the fact pins it to
            // invariant and restores it in finally.
            var culture = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            try
            {
                // The arguments run Sunday first. Sunday through Wednesday and Friday are set, so
                // the run Mo-We is collapsed while Friday and Sunday are listed, with Sunday last.
                Assert.Equal("Mo-We,Fr,Su", WeekdaysExtensions.GetWeekDaysAsString(true, true, true, true, false, true, false));
                // A run of only two days stays a list.
                Assert.Equal("Mo,Tu", WeekdaysExtensions.GetWeekDaysAsString(false, true, true, false, false, false, false));
                // All seven days collapse into Mo-Su.
                Assert.Equal("Mo-Su", WeekdaysExtensions.GetWeekDaysAsString(true, true, true, true, true, true, true));
                // No days give an empty string.
                Assert.Equal("", WeekdaysExtensions.GetWeekDaysAsString(false, false, false, false, false, false, false));
            }
            finally
            {
                CultureInfo.CurrentUICulture = culture;
            }
        }

        /// <summary>
        /// Nullable properties let the XML fact check conversion of missing and unparsable values.
        /// </summary>
        public class XmlModel
        {
            public int A { get; set; }
            public int? N { get; set; }
            public Guid? G { get; set; }
            public TimeSpan? T { get; set; }
            public DateTimeOffset? D { get; set; }
        }

        [Fact]
        public void Xml_ReadsObjectsAndConvertsValues()
        {
            // The second m has no G, T or D, and its N of 'x' must come back as null without
            // failing the read.
            var xml = "<l>\n <m><A>1</A><N>2</N><G>0f8fad5b-d9cb-469f-a165-70867728950e</G><T>PT1M</T><D>2020-01-02T03:04:05+01:00</D></m>\n <m><A>3</A><N>x</N></m>\n</l>";
            using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { IgnoreWhitespace = true }))
            {
                // The reader is placed on the first m before ReadCollectionAsync reads the m
                // elements.
                reader.ReadToDescendant("m");
                var models = reader.ReadCollectionAsync<XmlModel>("m").ToList();
                Assert.Equal(2, models.Count);
                Assert.Equal((1, 2), (models[0].A, models[0].N));
                Assert.Equal(Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e"), models[0].G);
                Assert.Equal(TimeSpan.FromMinutes(1), models[0].T);
                Assert.Equal(new DateTimeOffset(2020, 1, 2, 3, 4, 5, TimeSpan.FromHours(1)), models[0].D);
                Assert.Equal((3, (int?)null), (models[1].A, models[1].N));
            }
            // This reader keeps whitespace nodes, and both models are still read.
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                reader.ReadToDescendant("m");
                Assert.Equal(new[] { 1, 3 }, reader.ReadCollectionAsync<XmlModel>("m").Select(m => m.A));
            }
            // An empty string converts to null for a nullable target.
            Assert.Null(Platform.Extensions.XmlConvert.Convert("", typeof(int?)));
            // A trailing Z yields a DateTime of kind Utc.
            Assert.Equal(DateTimeKind.Utc, ((DateTime)Platform.Extensions.XmlConvert.Convert("2020-01-02T03:04:05Z", typeof(DateTime?))).Kind);
            // '1' converts to true.
            Assert.Equal(true, Platform.Extensions.XmlConvert.Convert("1", typeof(bool)));
            // Text converts to a byte array for a byte[] target.
            Assert.Equal(new byte[] { 1, 2 }, Platform.Extensions.XmlConvert.Convert("AQI=", typeof(byte[])));
            // An enum name converts even when the target is a nullable enum.
            Assert.Equal(Color.Red, Platform.Extensions.XmlConvert.Convert("Red", typeof(Color?)));
        }
    }
}
