/*
 * Exercises the module platform end to end: layered host configuration and lifecycle, the example
 * program run as a child dotnet process, single-instance locking, the retry, restart and stop
 * rules of module tasks, cache and store-monitor tasks with and without SQL change notifications,
 * and dependency-injection registration from attributes. Child processes share the Until poll
 * helper and the Child wrapper, which gathers their output. In-process tests drive tasks through
 * RunAsync with their own CancellationTokenSource. They observe progress through IsStarted, the
 * AsyncAutoResetEvent Working and log text caught by Capture. Every temporary folder comes from
 * TempFolder and is removed in Dispose.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Delays;
using Platform.Logging;
using Platform.Modules.Abstract;
using Platform.Modules.Implementation;
using Platform.Services;
using Platform.Sql.ChangeMonitor;
using Platform.Sql.ChangeMonitor.Abstract;
using Platform.Stubs.SqlServer;
using Platform.Tasks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Platform.Tests
{
    public class Part003PlatformModulesTests : IDisposable
    {
        /// <summary>
        /// Upper bound for every wait in these tests. It is large enough for slow machines, so a
        /// hang shows up as a timeout failure rather than a test that never ends.
        /// </summary>
        static readonly TimeSpan Long = TimeSpan.FromSeconds(30);

        // ---------- helpers ----------

        readonly List<string> Folders = new List<string>();

        /// <summary>
        /// Each call creates a new uniquely named folder under the system temp path and records it,
        /// so that Dispose removes it after the test.
        /// </summary>
        string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "p3-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Folders.Add(folder);
            return folder;
        }

        /// <summary>
        /// xUnit creates one instance per test, so this removes only the folders made by that test.
        /// An IOException, for example from a file still held by a child process, is ignored so the
        /// remaining folders are still deleted.
        /// </summary>
        public void Dispose()
        {
            foreach (var folder in Folders)
            {
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Polls the condition every 20 ms. When Long has passed, the Assert fails with the
        /// description, which is built once when Until is called.
        /// </summary>
        static async Task Until(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < Long, "timed out waiting for " + what);
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Acts as both logger provider and logger, so all categories write to one shared Entries
        /// list. Lock it before reading, because Log can run on other threads.
        /// </summary>
        class Capture : ILoggerProvider, ILogger
        {
            public readonly List<(LogLevel Level, string Text)> Entries = new List<(LogLevel, string)>();
            public ILogger CreateLogger(string categoryName) => this;
            public void Dispose() { }
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                lock (Entries) Entries.Add((logLevel, formatter(state, exception)));
            }
        }

        /// <summary>Always picks slot 0 and records the upper bound asked for, which grows with each backoff step.</summary>
        class SlotRecorder : IRandomService
        {
            public readonly List<int> Maxima = new List<int>();
            public int Next() => 0;
            public int Next(int max) => 0;
            /// <summary>
            /// Returning min picks the first slot, so every backoff waits the shortest time. Only
            /// this overload records the maximum, so Maxima lists one entry per backoff step.
            /// </summary>
            public int Next(int min, int max) { lock (Maxima) Maxima.Add(max); return min; }
            public double NextDouble() => 0;
        }

        // ---------- the example as a child process ----------

        static string HelloDll()
        {
            // tests/Platform.Tests/bin/<Configuration>/<tfm>/ -> examples/Hello/bin/<Configuration>/<tfm>/Hello.dll
            var baseDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // The five Parent steps climb from the target-framework folder through configuration,
            // bin, Platform.Tests and tests to the repository root.
            var root = baseDir.Parent.Parent.Parent.Parent.Parent.FullName;
            // The configuration and target-framework folder names of this test build are reused,
            // so the example is looked up in the matching build output.
            return Path.Combine(root, "examples", "Hello", "bin", baseDir.Parent.Name, baseDir.Name, "Hello.dll");
        }

        /// <summary>
        /// Runs Hello.dll through dotnet in the given working folder. Standard output and standard
        /// error are merged into one buffer as they arrive.
        /// </summary>
        class Child : IDisposable
        {
            readonly StringBuilder Output = new StringBuilder();
            public readonly Process Process;

            public Child(string folder, Dictionary<string, string> environment, params string[] args)
            {
                var info = new ProcessStartInfo("dotnet")
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                info.ArgumentList.Add(HelloDll());
                foreach (var arg in args) info.ArgumentList.Add(arg);
                // Double underscores in environment variable names stand for the ':' section
                // separator, so this turns off Logging:File:IsEnabled in the child. It is set
                // before the caller's variables, so a caller can override it.
                info.Environment["Logging__File__IsEnabled"] = "false";
                foreach (var pair in environment ?? new Dictionary<string, string>()) info.Environment[pair.Key] = pair.Value;
                Process = new Process { StartInfo = info };
                // The output and error callbacks run on thread-pool threads, so both take the
                // Output lock before appending.
                Process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
                Process.ErrorDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
                Process.Start();
                Process.BeginOutputReadLine();
                Process.BeginErrorReadLine();
            }

            public string Text { get { lock (Output) return Output.ToString(); } }

            /// <summary>
            /// The failure message includes the output gathered so far, so a timeout shows what the
            /// child actually printed.
            /// </summary>
            public Task WaitForText(string text) => Until(() => Text.Contains(text), text + " in " + Text);

            public int Exit()
            {
                // The timed wait bounds the wait at 60 seconds. The parameterless WaitForExit that
                // follows also waits for the redirected output to be fully read, so Text is
                // complete before the exit code is returned.
                Assert.True(Process.WaitForExit(60000), "child did not exit: " + Text);
                Process.WaitForExit();
                return Process.ExitCode;
            }

            public void Dispose()
            {
                // Kills the whole process tree, so a child left running by a failed assertion does
                // not outlive the test.
                if (!Process.HasExited) Process.Kill(true);
                Process.Dispose();
            }
        }

        /// <summary>
        /// Starts the example, waits for it to exit and returns its exit code and all of its
        /// output.
        /// </summary>
        static (int Code, string Text) RunHello(string folder, Dictionary<string, string> environment, params string[] args)
        {
            using (var child = new Child(folder, environment, args))
            {
                return (child.Exit(), child.Text);
            }
        }

        /// <summary>
        /// POSIX kill from libc; the tests pass signal 15 (SIGTERM) for an orderly stop and 9
        /// (SIGKILL) to clean up.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        static extern int kill(int pid, int sig);

        static bool IsAlive(int pid)
        {
            // GetProcessById throws ArgumentException when no process has the id, which counts as
            // not alive.
            try { using (var p = Process.GetProcessById(pid)) return !p.HasExited; }
            catch (ArgumentException) { return false; }
        }

        // ---------- job 1: ModuleHost ----------

        class RecordingModule : ModuleBase
        {
            /// <summary>
            /// Shared with RawTask, so one list records the module and task events in the order
            /// they happened.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public override string Name => "P3";

            public override void Initialize(IModuleHost host, IServiceCollection services)
            {
                base.Initialize(host, services);
                // Registered as a ready-made instance, so the test can read the calls it records.
                services.AddSingleton<IModuleTask>(new RawTask(Calls));
                // NoStartTask throws if it is ever run, so the call order asserted in the host
                // test also shows that the registration attribute keeps the host from running it.
                services.AddSingleton<IModuleTask, NoStartTask>();
            }

            public override Task StartAsync() { lock (Calls) Calls.Add("module start"); return Task.CompletedTask; }
            public override Task StopAsync() { lock (Calls) Calls.Add("module stop"); return Task.CompletedTask; }
        }

        class RawTask : IModuleTask
        {
            readonly List<string> Calls;
            public RawTask(List<string> calls) { Calls = calls; }

            public async Task RunAsync(CancellationToken cancellationToken)
            {
                lock (Calls) Calls.Add("task run");
                // A delay of -1 never ends by itself. The task stays running until its token is
                // cancelled, and then logs "task stop".
                try { await Task.Delay(-1, cancellationToken); }
                catch (OperationCanceledException) { lock (Calls) Calls.Add("task stop"); }
            }
        }

        [ModuleTaskRegistration(DependencyInjectionRegistrationScope.Singleton, true)]
        class NoStartTask : IModuleTask
        {
            public Task RunAsync(CancellationToken cancellationToken) => throw new InvalidOperationException("NoStart task was run");
        }

        [Fact]
        public async Task ModuleHost_LayersConfiguration_StartsModulesThenTasks_StopsInReverse_Restarts()
        {
            var folder = TempFolder();
            var keys = new[] { "1", "2", "3", "4", "5", "6" };
            // Builds the JSON object "K" with the keys from index `from` onward; for example,
            // Json("json", 1) sets K:2 to K:6 to "json".
            string Json(string value, int from) => "\"K\": { " + string.Join(", ", keys.Skip(from).Select(k => $"\"{k}\": \"{value}\"")) + " }";
            File.WriteAllText(Path.Combine(folder, "P3Host.json"), "{ " + Json("json", 1) + ", \"P3\": { \"X\": \"module\" } }");
            // Each layer starts one key later: the base JSON covers K:2–6, the environment JSON
            // K:3–6 and the database rows K:4–6. The environment variables cover K:5–6 and the
            // command line K:6, so each key ends up showing the top layer that sets it.
            File.WriteAllText(Path.Combine(folder, "P3Host.P3Env.json"), "{ " + Json("envjson", 2) + " }");
            using var sql = new SqlServerStub();
            sql.BindService("ChangeNotifications", "ChangeMessages");
            // keys.Skip(3) gives K:4 to K:6 as Name/Value rows for the stubbed
            // ConfigurationSettings query.
            object[][] Rows(string value) => keys.Skip(3).Select(k => new object[] { "K:" + k, value }).ToArray();
            sql.Answer("ConfigurationSettings", new[] { "Name", "Value" }, Rows("db"));
            // The variable is set only while the host is being built. The envjson values asserted
            // later show that the environment name, which selects P3Host.P3Env.json, is taken at
            // construction.
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "P3Env");
            ModuleHost host;
            try
            {
                host = new ModuleHost("P3Host", "K:6=cmd", "-silent") { Folder = folder };
            }
            finally
            {
                Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", null);
            }
            // DefaultSettings is filled after construction but before Initialize, and it forms the
            // lowest layer, so K:1 stays "default".
            foreach (var k in keys) host.DefaultSettings["K:" + k] = "default";
            host.DefaultSettings["Configuration:IsEnabled"] = "true";
            host.DefaultSettings["Configuration:ConnectionString"] = sql.ConnectionString;
            host.DefaultSettings["Logging:Console:IsEnabled"] = "false";
            host.DefaultSettings["Logging:File:Path"] = folder;
            var module = new RecordingModule();
            host.AddModule(module);
            var states = new List<ModuleHostState>();
            host.StateObservable.Subscribe(s => { lock (states) states.Add(s); });

            // The database provider takes its notification from the provider the host sets.
            ServiceLocator.Provider = null;
            // These are set only around Initialize, which is where the environment layer is read;
            // K__5 maps to K:5.
            Environment.SetEnvironmentVariable("K__5", "env");
            Environment.SetEnvironmentVariable("K__6", "env");
            try
            {
                host.Initialize();
            }
            finally
            {
                Environment.SetEnvironmentVariable("K__5", null);
                Environment.SetEnvironmentVariable("K__6", null);
            }

            // Worked result of the layering: K:1 default, K:2 json, K:3 envjson, K:4 db, K:5 env,
            // K:6 cmd. Each later layer overrides the earlier ones.
            Assert.Equal(new[] { "default", "json", "envjson", "db", "env", "cmd" }, keys.Select(k => host.Configuration["K:" + k]));
            Assert.Equal("module", module.Configuration["X"]);
            Assert.Same(module, host.Provider.GetServices<IModule>().Single());

            // A change of the settings table reloads the database layer (needs AddQueryChangeNotifications).
            await Until(() => sql.Subscriptions.Any(s => s.Sql.Contains("ConfigurationSettings")), "the configuration subscription");
            // The stub first answers with new rows and then raises the change, so the reload that
            // follows reads "db2".
            sql.Answer("ConfigurationSettings", new[] { "Name", "Value" }, Rows("db2"));
            sql.Change("ConfigurationSettings");
            await Until(() => host.Configuration["K:4"] == "db2", "the database configuration to reload");
            // Disposes every configuration provider that implements IDisposable, once the reload
            // has been seen.
            host.Configuration.Providers.OfType<IDisposable>().ToList().ForEach(p => p.Dispose());

            await host.StartAsync();
            // The module is started before its task runs, and NoStartTask is never run.
            Assert.Equal(new[] { "module start", "task run" }, module.Calls);
            // A false result after 50 ms means the host is still running.
            Assert.False(await host.WaitAsync(TimeSpan.FromMilliseconds(50)));

            // A restart is a full stop followed by a start. It adds one more stop and start pair
            // to both the call list and the state list.
            await host.RestartAsync();
            await host.StopAsync();
            Assert.True(await host.WaitAsync(TimeSpan.Zero));

            // Each stop ends the tasks before the module, which is the reverse of the start order.
            Assert.Equal(new[] { "module start", "task run", "task stop", "module stop", "module start", "task run", "task stop", "module stop" }, module.Calls);
            // Initialized is reported only once; each start/stop cycle then adds Starting,
            // Started, Stopping, Stopped.
            Assert.Equal(new[]
            {
                ModuleHostState.Initialized, ModuleHostState.Starting, ModuleHostState.Started, ModuleHostState.Stopping, ModuleHostState.Stopped,
                ModuleHostState.Starting, ModuleHostState.Started, ModuleHostState.Stopping, ModuleHostState.Stopped,
            }, states);

            // The Logging section's file output, under the configured path.
            await host.Provider.GetService<ILogger<ModuleHost>>().FlushAsync();
            // All .log files under the folder, in any subfolder, are concatenated, so the test
            // does not depend on the log file's name or layout.
            var log = string.Concat(Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
            Assert.Contains("STARTED SERVICE P3Host", log);
            Assert.Contains("STOPPED SERVICE P3Host", log);
        }

        // ---------- job 2: ModuleRunner with the example ----------

        [Fact]
        public void Runner_Help_PrintsTheOptions()
        {
            // Passing null for the environment is allowed, because Child falls back to an empty
            // dictionary.
            var (code, text) = RunHello(TempFolder(), null, "-help");

            Assert.Equal(0, code);
            Assert.Contains("-register", text);
            Assert.Contains("-unregister", text);
        }

        [Fact]
        public async Task Runner_Service_RunsUntilSigtermAndExitsZero()
        {
            using (var child = new Child(TempFolder(), null, "-service"))
            {
                // "Hello at" in the output is the sign that the example's work is running, so the
                // signal is sent only after startup.
                await child.WaitForText("Hello at");

                // kill returns 0 when the signal was delivered; 15 is SIGTERM.
                Assert.Equal(0, kill(child.Process.Id, 15));

                Assert.Equal(0, child.Exit());
                // Flushed at exit: the host was stopped, tasks first.
                Assert.Contains("Task Stopped", child.Text);
                // This line is written while the host stops, so its presence shows the SIGTERM led
                // to an orderly stop rather than a plain kill.
                Assert.Contains("STOPPED SERVICE Hello", child.Text);
            }
        }

        [Fact]
        public async Task Runner_RegisterStartStopUnregister_ThroughTheServiceManager()
        {
            var root = TempFolder();
            // Passed to every child, so the service manager keeps its registration, pid and log
            // files inside this test's folder.
            var environment = new Dictionary<string, string> { ["PLATFORM_SERVICE_ROOT"] = root };
            var json = Path.Combine(root, "Hello.json");
            var pidFile = Path.Combine(root, "Hello.pid");
            var log = Path.Combine(root, "Hello.log");
            string Log() => File.Exists(log) ? File.ReadAllText(log) : "";
            var pids = new List<int>();
            try
            {
                // The extra argument "Greeting=hi" must be kept in the stored registration,
                // together with the dll and -service, as the next asserts check.
                var register = RunHello(root, environment, "-register", "Greeting=hi");
                Assert.True(register.Code == 0, register.Text);
                // Run through dotnet, the service command line keeps the program's dll.
                var registration = File.ReadAllText(json);
                Assert.Contains("Hello.dll", registration);
                Assert.Contains("Greeting=hi", registration);
                Assert.Contains("-service", registration);
                // Every pid seen is recorded so the finally block can kill any that are still
                // alive.
                pids.Add(int.Parse(File.ReadAllText(pidFile)));
                await Until(() => Log().Contains("Hello at"), "the registered service to run");

                // Stopping removes the pid file, ends the process and lets it log its orderly
                // shutdown.
                Assert.Equal(0, RunHello(root, environment, "-stop").Code);
                Assert.False(File.Exists(pidFile));
                Assert.False(IsAlive(pids[0]));
                Assert.Contains("STOPPED SERVICE Hello", Log());

                Assert.Equal(0, RunHello(root, environment, "-start").Code);
                // Start launches a new process, so a new pid is read and recorded.
                pids.Add(int.Parse(File.ReadAllText(pidFile)));
                Assert.True(IsAlive(pids[1]));

                // Unregistering also stops the running service: its registration file is gone and
                // the second pid is no longer alive.
                Assert.Equal(0, RunHello(root, environment, "-unregister").Code);
                Assert.False(File.Exists(json));
                Assert.False(IsAlive(pids[1]));
            }
            finally
            {
                // Cleanup uses SIGKILL for any service process a failed assertion left running.
                foreach (var pid in pids.Where(IsAlive)) kill(pid, 9);
            }
        }

        [Fact]
        public void Runner_Failure_ExitsMinusOne_PrintsTheErrorUnlessSilent()
        {
            var root = TempFolder();
            var environment = new Dictionary<string, string> { ["PLATFORM_SERVICE_ROOT"] = root };

            // With nothing registered under the fresh root, -stop is expected to fail; the same
            // failure is run once with and once without -silent.
            var loud = RunHello(root, environment, "-stop");
            var silent = RunHello(root, environment, "-stop", "-silent");

            // The program's exit code -1 is seen as 255, because Unix exit statuses are 8 bits.
            Assert.Equal(255, loud.Code);
            Assert.Contains("ERROR: ", loud.Text);
            Assert.Equal(255, silent.Code);
            Assert.DoesNotContain("ERROR", silent.Text);
        }

        [Fact]
        public async Task Runner_Elevate_StartsTheProgramItselfWithTheOtherArguments()
        {
            using (var child = new Child(TempFolder(), null, "-elevate", "-help"))
            {
                // The launching process itself must exit with 0.
                Assert.Equal(0, child.Exit());
                // The relaunched program writes to the same output.
                await child.WaitForText("Use one of the following options");
                Assert.Contains("Starting application elevated", child.Text);
            }
        }

        // ---------- job 7: SingleInstance ----------

        [Fact]
        public async Task SingleInstance_SecondProcessFailsWhileTheFirstRuns()
        {
            // Passed to both children, turning on the SingleInstance setting in each.
            var environment = new Dictionary<string, string> { ["SingleInstance"] = "true" };
            using (var first = new Child(TempFolder(), environment, "-service"))
            {
                await first.WaitForText("STARTED SERVICE Hello");

                // The second child runs in a different folder and still fails, so the lock does
                // not depend on the working directory.
                var second = RunHello(TempFolder(), environment, "-service");

                Assert.Equal(255, second.Code);
                // The expected text is taken from a new exception's Message, so the test follows
                // whatever message the type defines.
                Assert.Contains(new SingleInstanceException().Message, second.Text);
                Assert.DoesNotContain("STARTED SERVICE", second.Text);
                Assert.Equal(0, kill(first.Process.Id, 15));
                Assert.Equal(0, first.Exit());
            }
        }

        [Fact]
        public async Task SingleInstance_TimesOutWhileHeld_IsTakenAfterStop()
        {
            // A fresh name for each run keeps this lock from clashing with other runs or tests.
            var name = "p3-" + Guid.NewGuid().ToString("N");
            var first = new ModuleSingleInstance();
            var second = new ModuleSingleInstance();
            var third = new ModuleSingleInstance();

            await first.StartAsync(name, TimeSpan.FromSeconds(5), CancellationToken.None);
            // The second start gives up after its 300 ms timeout while the first still holds the
            // name.
            await Assert.ThrowsAsync<SingleInstanceException>(() => second.StartAsync(name, TimeSpan.FromMilliseconds(300), CancellationToken.None));
            await first.StopAsync();
            // Once the first has stopped, the name can be taken again within the timeout.
            await third.StartAsync(name, TimeSpan.FromSeconds(5), CancellationToken.None);
            await third.StopAsync();
        }

        // ---------- job 3: ModuleTask ----------

        class Resource : IDisposable
        {
            public bool IsDisposed;
            public void Dispose() => IsDisposed = true;
        }

        class RetryingTask : ModuleTask
        {
            /// <summary>
            /// These counters are also set from object initializers to skip the refusals
            /// (CanStartCalls = 2) or the failing first start (StartCalls = 1).
            /// </summary>
            public int CanStartCalls, StartCalls;
            public volatile bool Enabled = true;
            public readonly List<Resource> Resources = new List<Resource>();

            public RetryingTask(ILoggerFactory loggerFactory, IRandomService random) : base(loggerFactory, random)
            {
                var fast = new ExponentialBackoffDelaySettings { SlotDuration = TimeSpan.FromMilliseconds(10) };
                StartDelay = new ExponentialBackoffDelayAlgorithm(random, fast);
                RetryDelay = new ExponentialBackoffDelayAlgorithm(random, fast);
            }

            protected override bool IsEnabled => Enabled;

            /// <summary>
            /// Returns false for the first two calls and true from the third on.
            /// </summary>
            protected override Task<bool> CanStartAsync(CancellationToken cancellationToken) => Task.FromResult(++CanStartCalls > 2);

            protected override Task OnStartAsync(CancellationToken cancellationToken)
            {
                var resource = new Resource();
                lock (Resources) Resources.Add(resource);
                // The resource is registered before the possible throw, so the resources of a
                // failed start are also tracked and disposed.
                AddDisposable(resource);
                if (++StartCalls == 1) throw FirstFailure;
                DuringStart?.Invoke();
                return Task.CompletedTask;
            }

            public Action DuringStart;

            public Exception FirstFailure = new InvalidOperationException("first start fails");

            /// <summary>
            /// An auto-reset event: each Set releases one wait, so waiting twice proves that a
            /// second work pass began.
            /// </summary>
            public readonly AsyncAutoResetEvent Working = new AsyncAutoResetEvent(false);

            protected override Task OnWorkAsync(CancellationToken cancellationToken)
            {
                Working.Set();
                return base.OnWorkAsync(cancellationToken);
            }
        }

        [Fact]
        public async Task ModuleTask_RetriesStartWithBackoff_RestartsAndDisposesOnStop()
        {
            var random = new SlotRecorder();
            // Passing null for the logger factory is allowed; the other tests do the same.
            var task = new RetryingTask(null, random);
            var started = new List<bool>();
            task.IsStartedObservable.Subscribe(s => { lock (started) started.Add(s); });
            using (var cts = new CancellationTokenSource())
            {
                var run = task.RunAsync(cts.Token);
                Assert.True(await task.IsStarted.WaitAsync(Long, CancellationToken.None));

                // Two refusals (start backoff 1, 2 slots), one failed start (retry backoff 1 slot), then started.
                Assert.Equal(4, task.CanStartCalls);
                Assert.Equal(2, task.StartCalls);
                // The start backoff grows from 1 to 2 slots over the two refusals, while the retry
                // after the failed start begins again at 1.
                Assert.Equal(new[] { 1, 2, 1 }, random.Maxima);
                // The resource from the failed start was disposed; the one from the running start
                // is still held.
                Assert.True(task.Resources[0].IsDisposed);
                Assert.False(task.Resources[1].IsDisposed);

                Assert.True(await task.Working.WaitAsync(Long, CancellationToken.None));
                // Restart stops the current start, disposing Resources[1], and starts again
                // without another refusal, because CanStartCalls is already above 2.
                task.Restart();
                Assert.True(await task.Working.WaitAsync(Long, CancellationToken.None));
                Assert.Equal(3, task.StartCalls);
                Assert.True(task.Resources[1].IsDisposed);

                cts.Cancel();
                await run.WaitAsync(Long);
                Assert.True(task.Resources[2].IsDisposed);
                Assert.False(task.IsStarted.IsSet);
                // One true/false pair for each successful start, the restart and the final stop;
                // the failed first start is not reported as started.
                Assert.Equal(new[] { true, false, true, false }, started);
            }
        }

        [Fact]
        public async Task ModuleTask_Disabled_WaitsForRestart()
        {
            var capture = new Capture();
            // The initializer skips the refusals and the failure: the next CanStartAsync returns 3
            // > 2 and the next start is call 2. Once enabled, the task could start at once.
            var task = new RetryingTask(LoggerFactory.Create(b => b.AddProvider(capture)), new SlotRecorder()) { Enabled = false, CanStartCalls = 2, StartCalls = 1 };
            using (var cts = new CancellationTokenSource())
            {
                var run = task.RunAsync(cts.Token);
                await Until(() => { lock (capture.Entries) return capture.Entries.Any(e => e.Text.Contains("Task Disabled")); }, "the task to be disabled");

                // Enabling alone does not start it; Restart does.
                task.Enabled = true;
                Assert.False(await task.IsStarted.WaitAsync(TimeSpan.FromMilliseconds(300), CancellationToken.None));
                // CanStartCalls is still 2, so a disabled task does not call CanStartAsync, even
                // after it has been enabled.
                Assert.Equal(2, task.CanStartCalls);
                task.Restart();
                Assert.True(await task.IsStarted.WaitAsync(Long, CancellationToken.None));

                cts.Cancel();
                await run.WaitAsync(Long);
            }
        }

        [Fact]
        public async Task ModuleTask_RestartOrStopDuringStart_StillStopsThatStart()
        {
            // With no refusals and no failing start, the first OnStartAsync is StartCalls 2 and
            // the second is 3.
            var task = new RetryingTask(null, new SlotRecorder()) { CanStartCalls = 2, StartCalls = 1 };
            var started = new List<bool>();
            task.IsStartedObservable.Subscribe(s => { lock (started) started.Add(s); });
            var firstDisposedBeforeRestart = false;
            using (var cts = new CancellationTokenSource())
            {
                // The first start asks for a restart and the second for the end, both before the start returns.
                task.DuringStart = () =>
                {
                    // Inside the first start: asks for a restart before OnStartAsync has returned.
                    if (task.StartCalls == 2) { task.Restart(); return; }
                    // Inside the second start: records whether the first start's resource was
                    // already disposed, then cancels the task.
                    firstDisposedBeforeRestart = task.Resources[0].IsDisposed;
                    cts.Cancel();
                };

                await task.RunAsync(cts.Token).WaitAsync(Long);
            }

            // Three starts in all: the two from the callback and none after the cancellation.
            Assert.Equal(3, task.StartCalls);
            Assert.True(firstDisposedBeforeRestart);
            Assert.True(task.Resources[1].IsDisposed);
            Assert.False(task.IsStarted.IsSet);
            Assert.Equal(new[] { true, false, true, false }, started);
        }

        class TimingOutCache : ModuleTaskCacheRepository<string>
        {
            public int Loads;

            /// <summary>
            /// The base logger factory is used for logging, and the retry delay is replaced by the
            /// shortest 10 ms backoff.
            /// </summary>
            public TimingOutCache(ILoggerFactory loggerFactory) : base(loggerFactory) =>
                RetryDelay = new ExponentialBackoffDelayAlgorithm(new SlotRecorder(), new ExponentialBackoffDelaySettings { SlotDuration = TimeSpan.FromMilliseconds(10) });

            /// <summary>
            /// The first load throws TaskCanceledException while the task's token is still live.
            /// The second load returns "loaded".
            /// </summary>
            protected override Task<string> LoadCacheAsync(CancellationToken cancellationToken) =>
                ++Loads == 1 ? throw new TaskCanceledException("inner timeout") : Task.FromResult("loaded");
        }

        [Fact]
        public async Task ModuleTask_AndCache_CancellationNotOfTheirToken_FailsAndIsRetried()
        {
            // The first start and the first load time out inside, while the task's own token is not cancelled.
            var capture = new Capture();
            // Only the refusals are skipped, so the first start throws the cancellation exception.
            var task = new RetryingTask(null, new SlotRecorder()) { CanStartCalls = 2, FirstFailure = new TaskCanceledException("inner timeout") };
            var cache = new TimingOutCache(LoggerFactory.Create(b => b.AddProvider(capture)));
            using (var cts = new CancellationTokenSource())
            {
                var runs = Task.WhenAll(task.RunAsync(cts.Token), cache.RunAsync(cts.Token));

                // The start is retried, so the work runs only on a started task.
                Assert.True(await task.Working.WaitAsync(Long, CancellationToken.None));
                Assert.True(task.IsStarted.IsSet);
                Assert.Equal(2, task.StartCalls);

                // GetCleanCacheAsync returns the value of the second, successful load.
                Assert.Equal("loaded", await cache.GetCleanCacheAsync(cts.Token).WaitAsync(Long));
                Assert.Equal(2, cache.Loads);
                // The inner cancellation is logged as a failed load, not handled as a stop.
                lock (capture.Entries) Assert.Contains(capture.Entries, e => e.Text.Contains("Load cache failed"));

                cts.Cancel();
                await runs.WaitAsync(Long);
            }
        }

        class TimerTask : ModuleTaskWithTimerAction
        {
            /// <summary>
            /// Volatile because the timer action increments it while the test thread polls it.
            /// </summary>
            public volatile int Runs;
            public TimeSpan? Idle;

            public TimerTask(ILoggerFactory loggerFactory) : base(loggerFactory) { }

            protected override Task<TimeSpan?> GetIdleDurationAsync(CancellationToken cancellationToken) => Task.FromResult(Idle);

            // The third run lasts until the stop.
            protected override async Task OnTimerAsync(CancellationToken cancellationToken)
            {
                // The first two runs return at once; the third waits until its token is cancelled.
                if (++Runs == 3) await Task.Delay(-1, cancellationToken);
            }
        }

        [Fact]
        public async Task ModuleTaskWithTimerAction_RunsAtTheComputedIdleTime_StopsWithoutError()
        {
            var capture = new Capture();
            // The "No timer run" messages are only seen at Trace level, so the minimum level is
            // lowered.
            var task = new TimerTask(LoggerFactory.Create(b => b.AddProvider(capture).SetMinimumLevel(LogLevel.Trace)));
            // Counts the log entries that show the timer waiting with no run scheduled.
            int Waits() { lock (capture.Entries) return capture.Entries.Count(e => e.Text.Contains("No timer run")); }

            // No idle time: no run; stopped while waiting (the event starts set, so the second wait is the real one).
            using (var cts = new CancellationTokenSource())
            {
                var run = task.RunAsync(cts.Token);
                await Until(() => Waits() == 2, "the timer to wait with no run");
                cts.Cancel();
                await run.WaitAsync(Long);
            }
            Assert.Equal(0, task.Runs);
            // The count is kept so the second run can wait for a wait that is new to it.
            var waits = Waits();

            // Run again, then stopped while running the action.
            using (var cts = new CancellationTokenSource())
            {
                var run = task.RunAsync(cts.Token);
                await Until(() => Waits() > waits, "the timer to wait again");
                // RecalculateTimer makes the task read the new 20 ms idle time without waiting for
                // the pending wait to end.
                task.Idle = TimeSpan.FromMilliseconds(20);
                task.RecalculateTimer();
                await Until(() => task.Runs == 3, "three timer runs");

                cts.Cancel();
                await run.WaitAsync(Long);
            }
            // Stopping during the third, blocked action must not log at Error level or above.
            Assert.DoesNotContain(capture.Entries, e => e.Level >= LogLevel.Error);
        }

        // ---------- job 4 / 5: cache repository and store monitor ----------

        class CountingCache : ModuleTaskCacheRepository<string>
        {
            public int Loads;
            /// <summary>
            /// Each load returns its own sequence number, so the test can tell loads apart: "1",
            /// "2" and so on.
            /// </summary>
            protected override Task<string> LoadCacheAsync(CancellationToken cancellationToken) => Task.FromResult((++Loads).ToString());
        }

        [Fact]
        public async Task CacheRepository_LoadsReloadsAndReplaces()
        {
            var cache = new CountingCache();
            var reloaded = new List<string>();
            cache.ReloadedObservable.Subscribe(c => { lock (reloaded) reloaded.Add(c); });
            // Before the task has loaded anything, GetCache throws instead of returning a default.
            Assert.Throws<CacheNotReadyException>(() => cache.GetCache());
            using (var cts = new CancellationTokenSource())
            {
                var run = cache.RunAsync(cts.Token);

                Assert.Equal("1", await cache.GetCleanCacheAsync(cts.Token).WaitAsync(Long));
                cache.Reload();
                Assert.Equal("2", await cache.GetCleanCacheAsync(cts.Token).WaitAsync(Long));
                // Waiting for both notifications before the replace keeps the order in the list
                // fixed.
                await Until(() => { lock (reloaded) return reloaded.Count == 2; }, "the reload notification");
                // With notify: true the replaced value is also sent to subscribers, and GetCache
                // returns it at once.
                cache.ReplaceCache("99", notify: true);
                Assert.Equal("99", cache.GetCache());
                Assert.Equal(new[] { "1", "2", "99" }, reloaded);

                cts.Cancel();
                await run.WaitAsync(Long);
            }
        }

        class SignallingMonitor : ModuleTaskStoreMonitor<List<string>>
        {
            /// <summary>
            /// Exposes the protected SignalChanged to the test.
            /// </summary>
            public void Signal(List<string> changes) => SignalChanged(changes);
        }

        [Fact]
        public void StoreMonitor_SignalChanged_ReachesSubscribers()
        {
            var monitor = new SignallingMonitor();
            var seen = new List<List<string>>();
            monitor.StoreChangedObservable.Subscribe(seen.Add);
            var changes = new List<string> { "Orders" };

            monitor.Signal(changes);

            // The assert runs right after Signal with no wait, so delivery is synchronous and
            // passes the same list instance.
            Assert.Same(changes, seen.Single());
        }

        class SqlCache : ModuleTaskCacheRepositorySql<string>
        {
            readonly string ConnectionString;
            public int Loads;
            public SqlCache(IQueryChangeNotificationFactory factory, string connectionString) : base(factory) { ConnectionString = connectionString; }
            protected override string SqlConnectionString => ConnectionString;
            /// <summary>
            /// The cache watches Orders and the monitor watches Customers, so each change reaches
            /// only one of them.
            /// </summary>
            protected override IEnumerable<string> GetSqlMonitorQueries() => new[] { "SELECT Id FROM dbo.Orders" };
            protected override Task<string> LoadCacheAsync(CancellationToken cancellationToken) => Task.FromResult((++Loads).ToString());
        }

        class SqlMonitor : ModuleTaskStoreMonitorSql
        {
            readonly string ConnectionString;
            public SqlMonitor(IQueryChangeNotification notification, string connectionString) : base(notification) { ConnectionString = connectionString; }
            protected override string SqlConnectionString => ConnectionString;
            protected override IEnumerable<string> GetSqlMonitorQueries() => new[] { "SELECT Id FROM dbo.Customers" };
        }

        [Fact]
        public async Task SqlVariants_ReloadAndSignalOnAQueryChangeNotification()
        {
            using var sql = new SqlServerStub();
            sql.BindService("ChangeNotifications", "ChangeMessages");
            using var provider = new ServiceCollection().AddLogging().AddOptions().AddQueryChangeNotifications().BuildServiceProvider();
            var cache = new SqlCache(provider.GetService<IQueryChangeNotificationFactory>(), sql.ConnectionString);
            var monitor = new SqlMonitor(provider.GetService<IQueryChangeNotification>(), sql.ConnectionString);
            var changes = new List<List<QueryChangeMessage>>();
            monitor.StoreChangedObservable.Subscribe(c => { lock (changes) changes.Add(c); });
            using (var cts = new CancellationTokenSource())
            {
                var runs = new[] { cache.RunAsync(cts.Token), monitor.RunAsync(cts.Token) };
                Assert.Equal("1", await cache.GetCleanCacheAsync(cts.Token).WaitAsync(Long));
                // There is one subscription for the cache query and one for the monitor query.
                await Until(() => sql.Subscriptions.Count == 2, "both subscriptions");

                sql.Change("Orders");
                sql.Change("Customers");
                await Until(() => cache.Loads == 2, "the cache to reload");
                await Until(() => { lock (changes) return changes.Count == 1; }, "the store change");
                // The monitor passes on the change messages themselves, and at least one arrives.
                Assert.NotEmpty(changes[0]);

                cts.Cancel();
                await Task.WhenAll(runs).WaitAsync(Long);
            }
        }

        class EmptySqlMonitor : ModuleTaskStoreMonitorSql
        {
            public readonly Resource Resource = new Resource();
            public EmptySqlMonitor(IQueryChangeNotification notification, ILoggerFactory loggerFactory) : base(notification, loggerFactory) { }
            /// <summary>
            /// Both a null connection string and no queries are given, so there is nothing to
            /// subscribe to.
            /// </summary>
            protected override string SqlConnectionString => null;
            protected override IEnumerable<string> GetSqlMonitorQueries() => new string[0];
            protected override Task OnStartAsync(CancellationToken cancellationToken)
            {
                AddDisposable(Resource);
                return base.OnStartAsync(cancellationToken);
            }
        }

        [Fact]
        public async Task SqlMonitor_WithNoQueries_StopsWithoutWarningAndDisposes()
        {
            var capture = new Capture();
            using var provider = new ServiceCollection().AddLogging().AddOptions().AddQueryChangeNotifications().BuildServiceProvider();
            var monitor = new EmptySqlMonitor(provider.GetService<IQueryChangeNotification>(), LoggerFactory.Create(b => b.AddProvider(capture)));
            using (var cts = new CancellationTokenSource())
            {
                var run = monitor.RunAsync(cts.Token);
                Assert.True(await monitor.IsStarted.WaitAsync(Long, CancellationToken.None));
                cts.Cancel();
                await run.WaitAsync(Long);
            }
            // The resource added during start is disposed on stop even with no queries, and no
            // warning is logged.
            Assert.True(monitor.Resource.IsDisposed);
            Assert.DoesNotContain(capture.Entries, e => e.Level >= LogLevel.Warning);
        }

        // ---------- job 6: registration ----------

        interface IP3Marker { }
        interface IP3Named : IModuleTask { }

        class PlainTask : IModuleTask, IP3Marker
        {
            public Task RunAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }

        [ModuleTaskRegistration(DependencyInjectionRegistrationScope.Transient)]
        class TransientTask : PlainTask { }

        [ModuleTaskRegistration(DependencyInjectionRegistrationScope.Singleton)]
        class SharedTask : PlainTask { }

        [ModuleTaskRegistration(typeof(IP3Named), DependencyInjectionRegistrationScope.Scoped)]
        class NamedTask : PlainTask, IP3Named { }

        [Fact]
        public void Registration_FollowsTheAttributeLifetimes()
        {
            // The calling assembly is scanned, so PlainTask with no attribute gets the default
            // Singleton lifetime under IModuleTask.
            var services = new ServiceCollection().AddAllModuleTasks();
            var marked = new ServiceCollection().AddAllTypesFromAssembly<IP3Marker>(GetType().Assembly);
            // Finds the lifetime of the first descriptor for the service type and, if given, the
            // implementation type; it returns null when there is none.
            ServiceLifetime? Lifetime(IServiceCollection s, Type key, Type type = null) =>
                s.FirstOrDefault(d => d.ServiceType == key && (type == null || d.ImplementationType == type))?.Lifetime;

            // No assembly given: the caller's (this) assembly is scanned.
            Assert.Equal(ServiceLifetime.Singleton, Lifetime(services, typeof(IModuleTask), typeof(PlainTask)));
            // A Transient attribute with no service type registers the class under its own type.
            Assert.Equal(ServiceLifetime.Transient, Lifetime(services, typeof(TransientTask)));
            // An attribute with a service type registers the class under that type, here Scoped.
            Assert.Equal(ServiceLifetime.Scoped, Lifetime(services, typeof(IP3Named)));
            Assert.Equal(ServiceLifetime.Singleton, Lifetime(marked, typeof(IP3Marker), typeof(PlainTask)));
            Assert.Equal(ServiceLifetime.Transient, Lifetime(marked, typeof(TransientTask)));

            using (var provider = marked.AddSubjectService<int>().BuildServiceProvider())
            using (var scope = provider.CreateScope())
            {
                var all = scope.ServiceProvider.GetServices<IP3Marker>().ToList();
                // The instance resolved as SharedTask from the root is the same one listed under
                // the marker, so a singleton is shared across its registrations.
                Assert.Same(provider.GetService<SharedTask>(), all.OfType<SharedTask>().Single());
                // A transient is created anew for each resolution.
                Assert.NotSame(provider.GetService<TransientTask>(), all.OfType<TransientTask>().Single());
                // Within one scope the scoped NamedTask is one instance, whether resolved by
                // IP3Named or listed under the marker.
                Assert.Same(scope.ServiceProvider.GetService<IP3Named>(), all.OfType<NamedTask>().Single());

                var subject = provider.GetService<ISubjectService<int>>();
                var values = new List<int>();
                subject.Subscribe(values.Add);
                // OnNext through a second resolution reaches the subscriber of the first, so both
                // resolutions share one subject.
                provider.GetService<ISubjectService<int>>().OnNext(7);
                Assert.Equal(new[] { 7 }, values);
            }
        }

        // ---------- job 8: static access and interactive settings ----------

        [Fact]
        public void StaticLoggers_AndInteractiveSettings()
        {
            // "P3:K=cmd" sets P3:K on the command line, which the interactive setting below must
            // override.
            var host = new ModuleHost("P3Settings", "P3:K=cmd") { Folder = TempFolder() };
            host.DefaultSettings["Logging:Console:IsEnabled"] = "false";
            host.DefaultSettings["Logging:File:IsEnabled"] = "false";
            host.Initialize();

            ((IInteractiveSettingsService)host).GetProvider().Set("P3:K", "typed");
            // The value set through the interactive settings provider wins over the command-line
            // value.
            Assert.Equal("typed", host.Configuration["P3:K"]);
            Assert.Same(host, host.Provider.GetService<IInteractiveSettingsService>());

            // The static logger factories are called after a host has been initialized, and both
            // the generic and the string form return a logger.
            Assert.NotNull(LoggingProvider.Create<Part003PlatformModulesTests>());
            Assert.NotNull(LoggingProvider.Create("P3"));
        }
    }
}
