/*
 * Exercises the logging library end to end: the ILogger extension methods and LoggerSection, the
 * console, interactive, debug, file, database and HTTP outputs, and the shared batching base
 * class. Each test builds an in-memory configuration with the Logging helper. It then either
 * registers one provider through a ServiceCollection or constructs RecordingProvider directly.
 * After logging, it flushes with FlushAsync and asserts on files, captured writers, recorded SQL
 * statements or HTTP bodies. LogThrough holds the common sequence of build, log, flush and
 * explicit provider disposal. Captured records calls made through the extensions without any
 * provider, and RecordingProvider exposes the batches the base class hands to its output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Stubs.SqlServer;
using Xunit;

namespace Platform.Tests
{
    public class Part004PlatformLoggingTests
    {
        /// <summary>
        /// Upper bound for every wait on a flush, an HTTP request or a spin, so a stalled output
        /// fails an assertion instead of hanging the run.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Prefixes each key with "Logging:" and returns that section, so ("File:Path", dir)
        /// becomes Logging:File:Path; keys without a provider prefix, such as Path or FlushPeriod,
        /// act as settings shared by the providers.
        /// </summary>
        private static IConfigurationSection Logging(params (string Key, string Value)[] settings)
        {
            return new ConfigurationBuilder()
                .AddInMemoryCollection(settings.Select(s => new KeyValuePair<string, string>("Logging:" + s.Key, s.Value)))
                .Build().GetSection("Logging");
        }

        /// <summary>
        /// Gives each test its own directory with a GUID in its name, so daily log files and
        /// LoggingErrors.log from one test never meet another test's files.
        /// </summary>
        private static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "p004-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Logs one message through an ILoggingBuilder set up by `add`, flushes and disposes the factory.
        private static void LogThrough(Action<ILoggingBuilder> add, string message)
        {
            using (ServiceProvider services = new ServiceCollection().AddLogging(add).BuildServiceProvider())
            {
                ILogger logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("Part004");
                // Information here is the library's extension, which turns its caller into the
                // event id; that is why console output shows "(n:LogThrough)".
                logger.Information(message);
                // Wait returns false on timeout, so the assertion fails instead of letting later
                // checks read output that was never written.
                Assert.True(logger.FlushAsync().Wait(Timeout));
                // Providers given as instances are disposed by neither the factory nor the container.
                foreach (ILoggerProvider provider in services.GetServices<ILoggerProvider>()) provider.Dispose();
            }
        }

        /// <summary>
        /// CallerLineNumber fills in the line of the call site, so a test can compare an event id
        /// with the line that logged; the call must stay on the same source line as the log call.
        /// </summary>
        private static int Line([System.Runtime.CompilerServices.CallerLineNumber] int line = 0) => line;

        /// <summary>
        /// Minimal ILogger that reports every level as enabled and keeps each call with its
        /// formatted text. BeginScope returns null, so scopes are not observed.
        /// </summary>
        private sealed class Captured : ILogger
        {
            public readonly List<(LogLevel Level, EventId Id, string Text, Exception Ex)> Entries = new List<(LogLevel, EventId, string, Exception)>();
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            /// <summary>
            /// Formats at once through the supplied formatter, so Text holds exactly what a
            /// provider would receive, context prefix included.
            /// </summary>
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
                => Entries.Add((logLevel, eventId, formatter(state, exception), exception));
        }

        // A batch provider whose output records each batch, to see the base's queueing and batching.
        private sealed class RecordingProvider : PlatformBatchLoggerProvider<PlatformBatchLoggerOptions>
        {
            /// <summary>
            /// One entry per WriteMessagesAsync call, holding that batch's texts in order. It is
            /// locked because writes can arrive without the test thread calling anything, as the
            /// FlushPeriod case shows.
            /// </summary>
            public readonly List<string[]> Batches = new List<string[]>();
            /// <summary>
            /// Passes "Test" as the provider's own name, so settings under Logging:Test: override
            /// the shared ones in the tests below.
            /// </summary>
            public RecordingProvider(IConfigurationSection section) : base(section, "Test") { }
            protected override Task WriteMessagesAsync(IReadOnlyList<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
            {
                lock (Batches) Batches.Add(messages.Select(m => m.Message).ToArray());
                return Task.CompletedTask;
            }
        }

        [Fact]
        public void Extensions_WriteCallerAsEventIdWithContextPrefix_AndSectionMarkers()
        {
            Captured log = new Captured();
            LoggerContext context = new LoggerContext("User", "a[1]", "Odd");
            InvalidOperationException ex = new InvalidOperationException("boom");

            // Line() sits on the same source line as Error, so line equals the event id the
            // extension derives from its caller.
            log.Error(context, ex, "hello {x}"); int line = Line();
            using (new LoggerSection(log, LogLevel.Debug, "Work", context)) { }

            Assert.Equal(LogLevel.Error, log.Entries[0].Level);
            Assert.Equal(new EventId(line, nameof(Extensions_WriteCallerAsEventIdWithContextPrefix_AndSectionMarkers)), log.Entries[0].Id);
            // The context's key=value goes in square brackets before the message, with each
            // bracket in the value doubled: a[1] becomes a[[1]]. The {x} template text is kept as
            // written.
            Assert.Equal("[User=a[[1]]] hello {x}", log.Entries[0].Text);
            Assert.Same(ex, log.Entries[0].Ex);

            string enter = log.Entries[1].Text, leave = log.Entries[2].Text;
            // The section id is read from the enter line: 12 is the length of "[ENTER:Work=", and
            // the 36 characters after it are taken as the id that the leave line must repeat.
            string id = enter.Substring(enter.IndexOf("[ENTER:Work=") + 12, 36);
            Assert.Equal("[User=a[[1]]] [ENTER:Work=" + id + "] Enter Section", enter);
            Assert.Equal("[User=a[[1]]] [LEAVE:Work=" + id + "] Leave Section", leave);
            // Both markers share one event id, and the leave line keeps the section's Debug level.
            Assert.Equal(log.Entries[1].Id, log.Entries[2].Id);
            Assert.Equal(LogLevel.Debug, log.Entries[2].Level);
            // The context still holds a single entry after the section has used it.
            Assert.Single(context);
        }

        [Fact]
        public void FlushAsync_WaitsForQueuedMessages_AndDisposeWritesTheRest()
        {
            string dir = TempDir();
            // A one-hour FlushPeriod keeps the timer out of the test, so only FlushAsync and
            // disposal can put text into the file.
            IConfigurationSection section = Logging(("File:IsEnabled", "true"), ("File:Path", dir), ("File:Filename", "app"), ("FlushPeriod", "01:00:00"));
            // The file name is Filename, an underscore, today's local date as yyyyMMdd, and .log.
            string file = Path.Combine(dir, "app_" + DateTime.Now.ToString("yyyyMMdd") + ".log");

            using (ServiceProvider services = new ServiceCollection().AddLogging(b => b.AddPlatformFileLogger(section)).BuildServiceProvider())
            {
                ILogger logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("Part004");
                logger.Information("first");
                // A queued message has not reached the file yet.
                Assert.False(File.Exists(file));
                Assert.True(logger.FlushAsync().Wait(Timeout));
                Assert.Contains("first", File.ReadAllText(file));

                logger.Warning("second");
                // Disposing the provider writes what is still queued, with no flush call in
                // between.
                services.GetRequiredService<ILoggerProvider>().Dispose();
            }

            // Each line carries the level in brackets and the category, followed by the caller in
            // parentheses.
            Assert.Contains("[Warning] Part004 (", File.ReadAllText(file));
            Assert.Contains("second", File.ReadAllText(file));
        }

        [Fact]
        public void ConsoleInteractiveAndDebugOutputs_WriteTheLine()
        {
            // Console.Out and Trace.Listeners are process-wide, so both are restored in finally
            // even if a call throws.
            TextWriter original = Console.Out;
            StringWriter console = new StringWriter();
            StringWriter debug = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(debug);
            Console.SetOut(console);
            Trace.Listeners.Add(listener);
            try
            {
                LogThrough(b => b.AddPlatformConsoleLogger(Logging(("Console:IsEnabled", "true"))), "to console");
                LogThrough(b => b.AddPlatformInteractiveLogger(Logging(("Interactive:IsEnabled", "true"))), "to interactive");
                LogThrough(b => b.AddPlatformDebugLogger(Logging(("Debug:IsEnabled", "true"))), "to debug");
            }
            finally
            {
                Console.SetOut(original);
                Trace.Listeners.Remove(listener);
            }

            // Console format: local timestamp to milliseconds, level in brackets, category, then
            // (line:member) of the logging call, here LogThrough, then the text.
            Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[Information\] Part004 \(\d+:LogThrough\) to console", console.ToString());
            Assert.Contains("[Information] Part004 (", console.ToString().Split('\n').Single(l => l.Contains("to interactive")));
            // The debug output reaches the Trace listener and not the console.
            Assert.DoesNotContain("to debug", console.ToString());
            Assert.Contains("to debug", debug.ToString());
        }

        [Fact]
        public void FileOutput_WritesDailyFile_AndDeletesFilesPastRetention()
        {
            string dir = TempDir();
            // With RetentionInDays 2, a file dated three days back is past retention and
            // yesterday's is not. other_20000101.log lacks the app_ prefix and must survive.
            string old = Path.Combine(dir, "app_" + DateTime.Today.AddDays(-3).ToString("yyyyMMdd") + ".log");
            string kept = Path.Combine(dir, "app_" + DateTime.Today.AddDays(-1).ToString("yyyyMMdd") + ".log");
            string other = Path.Combine(dir, "other_20000101.log");
            foreach (string f in new[] { old, kept, other }) File.WriteAllText(f, "x");

            // Path is given as a shared key rather than under File:, and the file logger still
            // writes there.
            LogThrough(b => b.AddPlatformFileLogger(Logging(("File:IsEnabled", "true"), ("Path", dir), ("File:Filename", "app"), ("RetentionInDays", "2"))), "to file");

            Assert.Contains("to file", File.ReadAllText(Path.Combine(dir, "app_" + DateTime.Now.ToString("yyyyMMdd") + ".log")));
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(kept));
            Assert.True(File.Exists(other));
        }

        [Fact]
        public void DatabaseOutput_CreatesMissingTable_InsertsWithParameters_AndDeletesRowsPastRetention()
        {
            // SqlServerStub exposes the statements it received, in order, with their parameters.
            using (SqlServerStub server = new SqlServerStub())
            {
                LogThrough(b => b.AddPlatformDatabaseLogger(Logging(("Database:IsEnabled", "true"), ("Database:ConnectionString", server.ConnectionString),
                    ("Database:TableName", "dbo.AppLog"), ("Database:RetentionInDays", "7"))), "to database");

                IReadOnlyList<SqlStatement> statements = server.Statements;
                // The creation is guarded by OBJECT_ID, so it acts only when the table is missing.
                // The name appears bracket-quoted in the SQL and unquoted as @TableName.
                SqlStatement create = Assert.Single(statements, st => st.Sql.Contains("CREATE TABLE [dbo].[AppLog]"));
                Assert.StartsWith("IF OBJECT_ID(@TableName, N'U') IS NULL", create.Sql);
                Assert.Equal("dbo.AppLog", create.Parameters["@TableName"]);

                SqlStatement insert = Assert.Single(statements, st => st.Sql.StartsWith("INSERT INTO [dbo].[AppLog]"));
                Assert.Equal("to database", insert.Parameters["@Message"]);
                Assert.Equal("Information", insert.Parameters["@Level"]);
                Assert.Equal("Part004", insert.Parameters["@Category"]);
                // ThreadId must equal the id of the thread that called Information.
                Assert.Equal(Environment.CurrentManagedThreadId, insert.Parameters["@ThreadId"]);
                // The table must exist before the first row goes in.
                Assert.True(statements.ToList().IndexOf(create) < statements.ToList().IndexOf(insert));

                SqlStatement delete = Assert.Single(statements, st => st.Sql.StartsWith("DELETE FROM [dbo].[AppLog] WHERE [Timestamp] < @Oldest"));
                // @Oldest is today's midnight minus RetentionInDays: with 7, rows stamped earlier
                // than seven days before today are deleted.
                Assert.Equal(DateTime.Today.AddDays(-7), delete.Parameters["@Oldest"]);
            }
        }

        [Fact]
        public void HttpOutput_PostsBatchAsJsonArray_AndAFailedPostGoesToTheErrorLog()
        {
            // Binding port 0 lets the OS choose a free loopback port. The probe is stopped so that
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string url = "http://127.0.0.1:" + port + "/log/";
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // Serves exactly one request on a worker thread and answers 200, handing back the
                // method and raw body for the asserts.
                Task<(string Method, string Body)> received = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                    return (context.Request.HttpMethod, body);
                });

                LogThrough(b => b.AddPlatformHttpLogger(Logging(("Http:IsEnabled", "true"), ("Http:Url", url))), "to http");

                Assert.True(received.Wait(Timeout));
                Assert.Equal("POST", received.Result.Method);
                // The body is a JSON array with one object per message, and this batch holds one.
                JsonElement entry = Assert.Single(JsonDocument.Parse(received.Result.Body).RootElement.EnumerateArray());
                Assert.Equal("to http", entry.GetProperty("Message").GetString());
                Assert.Equal("Information", entry.GetProperty("LogLevel").GetString());
                Assert.Equal("Part004", entry.GetProperty("Category").GetString());
            }

            // Nothing listens any more: the batch fails, the flush still ends and the failure is logged.
            string dir = TempDir();
            // The HttpListener was closed when its using block ended, so this POST fails. The
            // error note goes to LoggingErrors.log in the shared Path directory.
            LogThrough(b => b.AddPlatformHttpLogger(Logging(("Path", dir), ("Http:IsEnabled", "true"), ("Http:Url", url))), "lost");
            // The note names the message count and the provider type.
            Assert.Contains("Failed to write 1 log messages with PlatformHttpLoggerProvider", File.ReadAllText(Path.Combine(dir, "LoggingErrors.log")));
        }

        [Fact]
        public void ProviderThatFailsToConstruct_IsSkipped_AndTheFailureGoesToSimpleFileLogger()
        {
            // The working directory is process-wide, so it is restored in finally.
            string cwd = Environment.CurrentDirectory;
            string dir = TempDir();
            Environment.CurrentDirectory = dir;
            try
            {
                // BatchSize "many" cannot be read as a number, so the file provider is never
                // constructed.
                using (ServiceProvider services = new ServiceCollection()
                    .AddLogging(b => b.AddPlatformFileLogger(Logging(("File:IsEnabled", "true"), ("File:BatchSize", "many"))))
                    .BuildServiceProvider())
                {
                    services.GetRequiredService<ILoggerFactory>().CreateLogger("Part004").Information("nowhere");
                    // No provider is registered, yet logging through the factory still does not
                    // throw.
                    Assert.Empty(services.GetServices<ILoggerProvider>());
                }
                // GetFullPath resolves c:\logging against the temporary working directory wherever
                // that path is not rooted, which is why the test changes CurrentDirectory.
                Assert.Contains("Failed to add Platform File Logger", File.ReadAllText(Path.Combine(Path.GetFullPath(@"c:\logging"), "LoggingErrors.log")));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void IsEnabled_ProviderOptionOverShared_OffByDefault()
        {
            // Asks at Error level, which passes the default Information filter, so only the
            // enabled switch decides the answer.
            bool Enabled(params (string, string)[] settings)
            {
                using (RecordingProvider provider = new RecordingProvider(Logging(settings)))
                    return provider.CreateLogger("c").IsEnabled(LogLevel.Error);
            }

            // Off with no settings. The shared IsEnabled turns it on, and Test:IsEnabled overrides
            // the shared value in either direction.
            Assert.False(Enabled());
            Assert.True(Enabled(("IsEnabled", "true")));
            Assert.False(Enabled(("IsEnabled", "true"), ("Test:IsEnabled", "false")));
            Assert.True(Enabled(("IsEnabled", "false"), ("Test:IsEnabled", "true")));
        }

        [Fact]
        public void LevelFilter_LongestCategoryRuleWins_ProviderRulesOverShared()
        {
            using (RecordingProvider provider = new RecordingProvider(Logging(("IsEnabled", "true"),
                ("LogLevel:Default", "Warning"), ("LogLevel:My.App", "Debug"), ("LogLevel:My.App.Noisy", "Error"), ("Test:LogLevel:My.App", "Trace"))))
            {
                // Other has no category rule, so Default Warning applies. My.App.Part matches
                // My.App, where the provider's Trace beats the shared Debug. My.App.Noisy.X
                // matches two rules, and the longer My.App.Noisy gives Error. My.Application does
                // not count as matching My.App and falls back to Warning.
                ILogger other = provider.CreateLogger("Other"), app = provider.CreateLogger("My.App.Part"), noisy = provider.CreateLogger("My.App.Noisy.X"), similar = provider.CreateLogger("My.Application");

                Assert.False(other.IsEnabled(LogLevel.Information));
                Assert.True(other.IsEnabled(LogLevel.Warning));
                Assert.True(app.IsEnabled(LogLevel.Trace));
                // None is never enabled, even under a Trace rule.
                Assert.False(app.IsEnabled(LogLevel.None));
                Assert.False(noisy.IsEnabled(LogLevel.Warning));
                Assert.True(noisy.IsEnabled(LogLevel.Error));
                Assert.False(similar.IsEnabled(LogLevel.Information));

                app.LogTrace("kept");
                other.LogInformation("dropped");
                Assert.True(app.FlushAsync().Wait(Timeout));
                // Only the enabled message reaches a batch, so the filtered one was never queued.
                Assert.Equal(new[] { "kept" }, provider.Batches.SelectMany(b => b));
            }

            // With no LogLevel rules the level floor is Information.
            using (RecordingProvider provider = new RecordingProvider(Logging(("IsEnabled", "true"))))
            {
                Assert.False(provider.CreateLogger("c").IsEnabled(LogLevel.Debug));
                Assert.True(provider.CreateLogger("c").IsEnabled(LogLevel.Information));
            }
        }

        [Fact]
        public void Batching_WritesBatchSizeAtATime_AndKeepsAtMostBackgroundQueueSize()
        {
            // BatchSize 100 with a one-hour period holds all 250 messages until the flush, which
            // writes them as 100, 100 and 50 in logging order.
            using (RecordingProvider provider = new RecordingProvider(Logging(("IsEnabled", "true"), ("Test:BatchSize", "100"), ("FlushPeriod", "01:00:00"))))
            {
                ILogger logger = provider.CreateLogger("c");
                for (int i = 0; i < 250; i++) logger.LogInformation("m" + i);
                Assert.Empty(provider.Batches);
                Assert.True(logger.FlushAsync().Wait(Timeout));
                Assert.Equal(new[] { 100, 100, 50 }, provider.Batches.Select(b => b.Length));
                Assert.Equal(Enumerable.Range(0, 250).Select(i => "m" + i), provider.Batches.SelectMany(b => b));
            }

            // BackgroundQueueSize 5: once five messages wait, m5 to m7 are dropped, and the older
            // five are kept.
            using (RecordingProvider provider = new RecordingProvider(Logging(("IsEnabled", "true"), ("BackgroundQueueSize", "5"), ("FlushPeriod", "01:00:00"))))
            {
                ILogger logger = provider.CreateLogger("c");
                for (int i = 0; i < 8; i++) logger.LogInformation("m" + i);
                Assert.True(logger.FlushAsync().Wait(Timeout));
                Assert.Equal(new[] { "m0", "m1", "m2", "m3", "m4" }, provider.Batches.SelectMany(b => b));
            }

            // A 50 ms FlushPeriod writes without any flush call. SpinUntil polls under the same
            // lock the writer takes.
            using (RecordingProvider provider = new RecordingProvider(Logging(("IsEnabled", "true"), ("FlushPeriod", "00:00:00.050"))))
            {
                provider.CreateLogger("c").LogInformation("by period");
                Assert.True(SpinWait.SpinUntil(() => { lock (provider.Batches) return provider.Batches.Count == 1; }, Timeout));
            }
        }
    }
}
