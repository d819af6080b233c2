/*
 * Parses the host's command-line arguments and runs the program in one of several modes: relaunch
 * elevated, run as a Windows service, manage that service (register, unregister, start, stop),
 * show help, or run interactively on the console. The -silent and -autoexit flags are read first
 * and only adjust behaviour, while the other flags are tested in a fixed order where the first
 * match wins. In service mode this object is handed to Win32ServiceHost, which drives the Host
 * through the IWin32Service members. The Logger field is filled only after Host.Initialize in
 * service or interactive mode, so every use of it checks for null.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Platform.Win32Service;
using System.IO;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using System.Text.RegularExpressions;

namespace Platform.Modules.Implementation
{
    public class ModuleRunner : IWin32Service
    {
        readonly string[] RunAsServiceFlag = new string[] { "-service" };
        readonly string RegisterServiceFlag = "-register";
        readonly string UnregisterServiceFlag = "-unregister";
        readonly string StartServiceFlag = "-start";
        readonly string StopServiceFlag = "-stop";
        readonly string HelpFlag = "-help";
        readonly string SilentFlag = "-silent";
        readonly string ElevateFlag = "-elevate";
        readonly string AutoExitFlag = "-autoexit";

        public ModuleRunner(ModuleHost host)
        {
            Host = host;
        }

        /// <summary>
        /// Gets or sets the display name of the service. 
        /// </summary>
        /// <value>
        /// The display name of the service.
        /// </value>
        public string ServiceDisplayName { get; set; }

        /// <summary>
        /// Gets or sets the description of the service.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string ServiceDescription { get; set; }

        /// <summary>
        /// Gets the name of the service.
        /// </summary>
        /// <value>
        /// The name of the service.
        /// </value>
        public string ServiceName => Host.Name;

        ILogger Logger;
        ModuleHost Host;
        bool IsSilent = false;
        bool IsAutoExit = false;

        /// <summary>
        /// The service host drives these two members; startup arguments and the stopped callback
        /// are ignored, so the service simply forwards start and stop to Host.
        /// </summary>
        Task IWin32Service.StartAsync(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback)
        {
            return Host.StartAsync();
        }

        Task IWin32Service.StopAsync()
        {
            return Host.StopAsync();
        }

        /// <summary>
        /// Uses two regex passes to make the argument survive command-line parsing as one value.
        /// The first doubles any backslashes that precede a quote and escapes the quote, so a\"b
        /// becomes a\\\"b. The second doubles trailing backslashes so they cannot escape the
        /// closing quote, so C:\dir\ becomes "C:\dir\\". Every argument is wrapped in quotes, even
        /// one without spaces.
        /// </summary>
        static string EscapeCommandLineArgument(string arg)
        {
            // Escape double quotes
            arg = Regex.Replace(arg, @"(\\*)" + "\"", @"$1$1\" + "\"");
            // If the argument contains spaces, enclose it in double quotes.
            arg = "\"" + Regex.Replace(arg, @"(\\+)$", @"$1$1") + "\"";
            return arg;
        }

        public int Run()
        {
            // Blocks the calling thread until the async run finishes and passes its exit code
            // through.
            return RunAsync().GetAwaiter().GetResult();
        }

        public async Task<int> RunAsync()
        {
            try
            {
                //  Parse command line. Detect run mode
                var args = Host.Arguments;
                // Matches are exact and case-sensitive against whole arguments, so "-Silent" or
                // "/silent" is not recognised.
                if (args.Contains(SilentFlag))
                {
                    IsSilent = true;
                }
                if (args.Contains(AutoExitFlag))
                {
                    IsAutoExit = true;
                }

                //  Run elevated task
                if (args.Contains(ElevateFlag))
                {
                    // Only the first matching branch runs, so "-register -service" runs service
                    // mode. Every non-interactive branch falls through to return 0 unless it
                    // throws.
                    RunElevated(args);
                }

                //  Run as service
                else if (args.Contains(RunAsServiceFlag[0]))
                {
                    RunAsService(args);
                }

                //  Register service
                else if (args.Contains(RegisterServiceFlag))
                {
                    RegisterService();
                }

                //  Unregister service
                else if (args.Contains(UnregisterServiceFlag))
                {
                    UnregisterService();
                }

                //  Start service
                else if (args.Contains(StartServiceFlag))
                {
                    StartService();
                }

                //  Stop service
                else if (args.Contains(StopServiceFlag))
                {
                    StopService();
                }

                //  Display help
                else if (args.Contains(HelpFlag))
                {
                    DisplayHelp();
                }

                //  Run as interactive
                else
                {
                    // Interactive mode supplies its own exit code, including -1 for failures it
                    // handles itself.
                    return await RunInteractive(args);
                }
            }
            catch (Exception ex)
            {
                // Logger is only set in interactive and service modes, so it is null in the others.
                // Pending log output is flushed before the error so the two are not interleaved on
                // the console.
                if (!IsSilent)
                {
                    await (Logger?.FlushAsync() ?? Task.CompletedTask);
                    Console.WriteLine();
                    Console.WriteLine($"ERROR: {ex.Message}");
                    Console.WriteLine(ex.StackTrace);
                }

                // -1 is returned even when -silent suppresses the error text.
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Relaunches this program (on Windows through the shell with the "runas" verb) with the same arguments
        /// minus -elevate. The current process does not wait for the new one.
        /// </summary>
        private void RunElevated(string[] args)
        {
            //  Get the current exe name
            var exe = Path.GetFullPath(Assembly.GetEntryAssembly().Location);
            // When the entry assembly is a .dll, the sibling .exe of the same name is launched
            // instead; that exists on Windows only, so elsewhere the program itself is started.
            if (exe.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase) && System.OperatingSystem.IsWindows())
            {
                // Drops the three letters "dll" and keeps the dot, so "app.dll" becomes "app.exe".
                exe = exe.Substring(0, exe.Length-3) + "exe";
            }
            else if (!System.OperatingSystem.IsWindows())
            {
                // When the process is the dotnet host, the entry assembly path is put first so the
                // relaunch runs "dotnet app.dll args...". Otherwise the process path is the
                // program itself.
                args = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? args.Prepend(exe).ToArray() : args;
                exe = Environment.ProcessPath;
            }

            Console.WriteLine("Starting application elevated: ");
            Console.WriteLine(exe);
            Console.WriteLine();

            //  Start the process elevated
            var info = new ProcessStartInfo(exe);
            // Each argument is quoted, so one that contains spaces or quotes arrives unchanged.
            info.Arguments = string.Join(" ", args.Where(a => a != ElevateFlag).Select(EscapeCommandLineArgument));
            // ProcessStartInfo only honours Verb when UseShellExecute is true, so the "runas"
            // elevation applies on Windows only.
            info.UseShellExecute = System.OperatingSystem.IsWindows();
            info.Verb = "runas";
            try
            {
                // Process.Start does not wait for the new process. Any failure other than the user
                // cancelling the elevation prompt reaches RunAsync, which prints it and returns
                // -1.
                Process.Start(info);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Canceled by the user
                if (ex.NativeErrorCode != 1223)
                {
                    throw;
                }
            }
        }

        private void RunAsService(string[] args)
        {
            // Host is set to service mode with the application base directory before Initialize.
            // The logger is resolved afterwards and stays null if Provider or the logger service
            // is absent.
            Host.Folder = AppDomain.CurrentDomain.BaseDirectory;
            Host.IsRunningInteractive = false;
            Host.Initialize();
            Logger = Host.Provider?.GetService<ILogger<ModuleRunner>>();

            // Passing this lets the service host call the IWin32Service members above.
            var service = new Win32ServiceHost(this);
            // Blocks until the service is stopped; then pending log output is flushed, as in
            // interactive mode, so the last lines are not lost at exit.
            service.Run();
            Logger?.FlushAsync().GetAwaiter().GetResult();
        }

        private async Task<int> RunInteractive(string[] args)
        {
            var assemblyName = Assembly.GetEntryAssembly().GetName();
            // This path is only displayed; nothing here reads or writes it.
            var folder = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

            Console.Title = $"{Host.Name} v{assemblyName.Version}";
            Console.WriteLine("{0} v{1}", Host.Name, assemblyName.Version);
            Console.WriteLine("Data Path={0}", folder);
            Console.WriteLine("press DEL to clear screen ...");
            Console.WriteLine("press ENTER or ESC to exit ...");
            if (IsAutoExit)
            {
                Console.WriteLine("Auto exit when finished");
            }
            Console.WriteLine();

            try
            {
                Host.IsRunningInteractive = true;
                Host.Initialize();
                Logger = Host.Provider?.GetService<ILogger<ModuleRunner>>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An error ocurred: {ex.Message}");
                Console.WriteLine(ex.StackTrace);
                // Waits for ENTER so the error stays visible before the console closes.
                Console.ReadLine();
                return -1;
            }

            try
            {
                // Host startup completes before any key is read. A ModuleExitException counts as a
                // normal exit with code 0 and skips StopAsync, because the host never finished
                // starting.
                await Host.StartAsync();
            }
            catch (ModuleExitException)
            {
                //  The module signaled exit
                await (Logger?.FlushAsync() ?? Task.CompletedTask);
                Console.WriteLine();
                Console.WriteLine("Bye !");
                return 0;
            }
            catch (Exception ex)
            {
                await (Logger?.FlushAsync() ?? Task.CompletedTask);
                Console.WriteLine();
                Console.WriteLine($"ERROR: {ex.Message}");
                Console.WriteLine(ex.StackTrace);
                Console.ReadLine();
                return -1;
            }

            // Runs until ReadKeyAsync returns null (auto-exit after the host finished) or ESC or
            // ENTER is pressed. DEL, OemClear and Clear clear the screen, and any other key is
            // ignored.
            while (true)
            {
                var next = await ReadKeyAsync();
                if (next == null)
                {
                    break;
                }
                if (next.Value.Key == ConsoleKey.Escape)
                {
                    break;
                }
                if (next.Value.Key == ConsoleKey.Enter)
                {
                    break;
                }
                if (next.Value.Key == ConsoleKey.Delete)
                {
                    Console.Clear();
                }
                if (next.Value.Key == ConsoleKey.OemClear)
                {
                    Console.Clear();
                }
                if (next.Value.Key == ConsoleKey.Clear)
                {
                    Console.Clear();
                }
            }

            // Flushing first keeps buffered log lines ahead of the shutdown messages.
            await (Logger?.FlushAsync() ?? Task.CompletedTask);
            Console.WriteLine();
            Console.WriteLine("Shutdown started ...");
            Console.WriteLine();

            // StopAsync is reached only after a successful StartAsync.
            await Host.StopAsync();

            await (Logger?.FlushAsync() ?? Task.CompletedTask);
            Console.WriteLine();
            Console.WriteLine("Bye !");
            return 0;
        }

        /// <summary>
        /// Without -autoexit this blocks on Console.ReadKey without echoing the key. With -autoexit
        /// it races Host.WaitAsync against a cancellable key read. The loser is cancelled and
        /// awaited so neither task outlives its token source, which the using blocks dispose, and
        /// the loser's OperationCanceledException is swallowed. It returns null when the host
        /// finished first; awaiting hostWait again rethrows a host failure, which then reaches
        /// RunAsync.
        /// </summary>
        private async Task<ConsoleKeyInfo?> ReadKeyAsync()
        {
            if (!IsAutoExit)
            {
                return Console.ReadKey(true);
            }

            using (var hostWaitCancel = new CancellationTokenSource())
            using (var keyReadCancel = new CancellationTokenSource())
            {
                var hostWait = Host.WaitAsync(null, hostWaitCancel.Token);
                var keyRead = ModuleExtensions.ReadKeyAsync(null, keyReadCancel.Token);

                var first = await Task.WhenAny(hostWait, keyRead);
                try
                {
                    if (first == hostWait)
                    {
                        keyReadCancel.Cancel();
                        await keyRead;
                    }
                    if (first == keyRead)
                    {
                        hostWaitCancel.Cancel();
                        await hostWait;
                    }
                }
                catch (OperationCanceledException)
                {
                }

                if (first == hostWait)
                {
                    await hostWait;
                    return null;
                }

                return await keyRead;
            }
        }

        private void RegisterService()
        {
            // Rebuilds the current command line without -register, quoting each argument, and
            // appends -service so the registered service starts in service mode. For "app.exe
            // -register -silent" the stored path is: app.exe "-silent" -service.
            var args = Environment.GetCommandLineArgs()
                .Where(arg => arg != RegisterServiceFlag)
                    .Select(EscapeCommandLineArgument)
                        .ToList();

            args.Add(RunAsServiceFlag[0]);

            var module = Process.GetCurrentProcess().MainModule;
            var app = module.FileName;
            // When hosted by dotnet, the first argument (the program path) must stay after
            // dotnet. For a native exe it duplicates the module path, so it is dropped.
            if (!string.Equals(Path.GetFileNameWithoutExtension(app), "dotnet", StringComparison.OrdinalIgnoreCase))
            {
                args.RemoveAt(0);
            }

            // The executable path itself is not passed through EscapeCommandLineArgument.
            var path = app + " " + string.Join(" ", args);

            var manager = new Win32ServiceManager(null, null);
            // The account is LocalSystem. The success message is printed only if this call returns
            // without throwing; failures go to RunAsync's handler, which returns -1.
            manager.CreateOrUpdateService(ServiceName, ServiceDisplayName, ServiceDescription, path,
                Win32ServiceCredentials.LocalSystem, true, true, ErrorSeverity.Normal);
            Console.WriteLine($"Successfully registered and started service \"{ServiceDisplayName}\" (\"{ServiceDescription}\")");
        }

        private void UnregisterService()
        {
            var manager = new Win32ServiceManager(null, null);
            // The service is addressed by ServiceName, which is Host.Name, so the same host name
            // must be used as when registering. The same applies to start and stop below.
            manager.DeleteService(ServiceName);
            Console.WriteLine($"Successfully unregistered service \"{ServiceDisplayName}\" (\"{ServiceDescription}\")");
        }

        private void StartService()
        {
            var manager = new Win32ServiceManager(null, null);
            manager.StartService(ServiceName);
            Console.WriteLine($"Successfully started service \"{ServiceDisplayName}\" (\"{ServiceDescription}\")");
        }

        private void StopService()
        {
            var manager = new Win32ServiceManager(null, null);
            manager.StopService(ServiceName);
            Console.WriteLine($"Successfully stopped service \"{ServiceDisplayName}\" (\"{ServiceDescription}\")");
        }

        private void DisplayHelp()
        {
            // Only the service-management options are listed; the -elevate, -silent and -autoexit
            // flags are not shown.
            Console.WriteLine(this.ServiceDescription);
            Console.WriteLine();
            Console.WriteLine("Use one of the following options:");
            Console.WriteLine("  -register     Registers and starts this program as a windows service named \"" + this.ServiceDisplayName + "\"");
            Console.WriteLine("  -unregister   Removes the windows service");
            Console.WriteLine("  -start        Start the windows service");
            Console.WriteLine("  -stop         Stop the windows service");
        }
    }
}
