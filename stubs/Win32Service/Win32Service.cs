// Stand-in for the Windows service library that ModuleRunner uses (namespace Platform.Win32Service): the
// service host that the Windows service control manager runs, and the control manager itself, which these
// machines lack. Win32ServiceHost.Run starts the service and blocks until SIGTERM/SIGINT or the stopped
// callback, then stops it. Win32ServiceManager keeps a registry of services as files in the folder named by
// the environment variable PLATFORM_SERVICE_ROOT (default: <temp>/platform-services): <name>.json holds the
// registration, <name>.pid the process id while it runs, <name>.log its output. Start runs the registered
// command line through /bin/sh as a detached process; stop sends SIGTERM and waits for the exit.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Win32Service
{
    public delegate void ServiceStoppedCallback();

    public interface IWin32Service
    {
        string ServiceName { get; }

        Task StartAsync(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback);
        Task StopAsync();
    }

    public enum ErrorSeverity
    {
        Ignore,
        Normal,
        Severe,
        Critical
    }

    public class Win32ServiceCredentials
    {
        public static readonly Win32ServiceCredentials LocalSystem = new Win32ServiceCredentials("LocalSystem");

        public Win32ServiceCredentials(string userName)
        {
            UserName = userName;
        }

        public string UserName { get; }
    }

    public class Win32ServiceHost
    {
        readonly IWin32Service Service;

        public Win32ServiceHost(IWin32Service service)
        {
            Service = service;
        }

        /// <summary>
        /// Starts the service, blocks until SIGTERM, SIGINT or the stopped callback, then stops it.
        /// </summary>
        public int Run()
        {
            using (var stopped = new ManualResetEventSlim(false))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopped.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopped.Set(); }))
            {
                Service.StartAsync(Environment.GetCommandLineArgs().Skip(1).ToArray(), () => stopped.Set()).GetAwaiter().GetResult();
                stopped.Wait();
                Service.StopAsync().GetAwaiter().GetResult();
            }
            return 0;
        }
    }

    public class Win32ServiceManager
    {
        public const string RootVariable = "PLATFORM_SERVICE_ROOT";

        readonly string Root;

        /// <summary>
        /// In this stub machineName and databaseName are ignored and services are kept as files
        /// under Root on the local machine, unlike the library, which opens the service control
        /// manager of the named machine and database.
        /// </summary>
        public Win32ServiceManager(string machineName, string databaseName)
        {
            Root = Environment.GetEnvironmentVariable(RootVariable);
            if (string.IsNullOrEmpty(Root))
            {
                Root = Path.Combine(Path.GetTempPath(), "platform-services");
            }
            Directory.CreateDirectory(Root);
        }

        class Registration
        {
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public string Description { get; set; }
            public string BinaryPath { get; set; }
            public string Account { get; set; }
            public bool AutoStart { get; set; }
            public ErrorSeverity ErrorSeverity { get; set; }
        }

        string File(string serviceName, string extension) => Path.Combine(Root, serviceName + extension);

        /// <summary>
        /// The stub only records the account name, autoStart and errorSeverity. The command always
        /// runs as the current user and nothing is started at boot, unlike the library, which
        /// registers the service with the control manager under that account and start type.
        /// </summary>
        public void CreateOrUpdateService(string serviceName, string displayName, string description, string binaryPath,
            Win32ServiceCredentials credentials, bool autoStart = false, bool startImmediately = false, ErrorSeverity errorSeverity = ErrorSeverity.Normal)
        {
            var registration = new Registration
            {
                Name = serviceName,
                DisplayName = displayName,
                Description = description,
                BinaryPath = binaryPath,
                Account = credentials?.UserName,
                AutoStart = autoStart,
                ErrorSeverity = errorSeverity,
            };
            System.IO.File.WriteAllText(File(serviceName, ".json"), JsonSerializer.Serialize(registration));

            if (startImmediately && GetProcess(serviceName) == null)
            {
                StartService(serviceName);
            }
        }

        public void DeleteService(string serviceName)
        {
            GetRegistration(serviceName);
            if (GetProcess(serviceName) != null)
            {
                StopService(serviceName);
            }
            System.IO.File.Delete(File(serviceName, ".json"));
        }

        public void StartService(string serviceName)
        {
            var registration = GetRegistration(serviceName);
            if (GetProcess(serviceName) != null)
            {
                throw new InvalidOperationException($"An instance of the service {serviceName} is already running (1056)");
            }

            var info = new ProcessStartInfo("/bin/sh")
            {
                UseShellExecute = false,
                WorkingDirectory = Root,
            };
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add($"exec {registration.BinaryPath} >> '{File(serviceName, ".log")}' 2>&1 < /dev/null");
            using (var process = Process.Start(info))
            {
                System.IO.File.WriteAllText(File(serviceName, ".pid"), process.Id.ToString());
            }
        }

        public void StopService(string serviceName)
        {
            GetRegistration(serviceName);
            var process = GetProcess(serviceName);
            if (process == null)
            {
                throw new InvalidOperationException($"The service {serviceName} has not been started (1062)");
            }

            using (process)
            {
                kill(process.Id, 15);
                process.WaitForExit(30000);
            }
            System.IO.File.Delete(File(serviceName, ".pid"));
        }

        Registration GetRegistration(string serviceName)
        {
            var path = File(serviceName, ".json");
            if (!System.IO.File.Exists(path))
            {
                throw new InvalidOperationException($"The service {serviceName} does not exist as an installed service (1060)");
            }
            return JsonSerializer.Deserialize<Registration>(System.IO.File.ReadAllText(path));
        }

        Process GetProcess(string serviceName)
        {
            var path = File(serviceName, ".pid");
            if (!System.IO.File.Exists(path) || !int.TryParse(System.IO.File.ReadAllText(path), out var pid))
            {
                return null;
            }
            try
            {
                var process = Process.GetProcessById(pid);
                if (!process.HasExited)
                {
                    return process;
                }
                process.Dispose();
            }
            catch (ArgumentException)
            {
            }
            System.IO.File.Delete(path);
            return null;
        }

        [DllImport("libc", SetLastError = true)]
        static extern int kill(int pid, int sig);
    }
}
