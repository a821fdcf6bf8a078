// Stand-in for the Windows service manager on Linux: each installed service is a folder under
// ServiceController.Root (written by stubs/sc.exe) holding its binPath, and its pid while it runs.
// Only what the launcher calls; on Windows the framework's System.ServiceProcess is used instead.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable
    {
        internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "sc-services");

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        private string Folder => Path.Combine(Root, ServiceName);
        private string PidFile => Path.Combine(Folder, "pid");

        public static ServiceController[] GetServices() =>
            Directory.Exists(Root) ? Directory.GetDirectories(Root).Select(d => new ServiceController(Path.GetFileName(d))).ToArray() : new ServiceController[0];

        public ServiceControllerStatus Status
        {
            get
            {
                if (!Directory.Exists(Folder))
                    throw new InvalidOperationException($"Usługa {ServiceName} nie jest zainstalowana.");
                // This stub reports only Running or Stopped, never the pending states that the
                // Windows service manager passes through.
                return RunningProcess() != null ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        private Process RunningProcess()
        {
            try
            {
                var process = Process.GetProcessById(int.Parse(File.ReadAllText(PidFile)));
                return process.HasExited ? null : process;
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is InvalidOperationException)
            {
                return null;
            }
        }

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running)
                throw new InvalidOperationException($"Usługa {ServiceName} już działa.");
            var binPath = File.ReadAllText(Path.Combine(Folder, "binPath"));
            var end = binPath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + ".exe".Length;
            var exe = binPath.Substring(0, end).Trim('"');
            var process = Process.Start(new ProcessStartInfo(exe, binPath.Substring(end).TrimStart('"').Trim())
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe),
            });
            File.WriteAllText(PidFile, process.Id.ToString());
        }

        public void Stop()
        {
            var process = RunningProcess() ?? throw new InvalidOperationException($"Usługa {ServiceName} nie działa.");
            // Instead of sending a control request through the service manager, this stub only
            // creates a pid-named file that ServiceBase.Run polls every 200 ms.
            File.WriteAllText(ServiceBase.StopFile(process.Id), "");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (watch.Elapsed > timeout)
                    throw new TimeoutException($"Usługa {ServiceName} nie osiągnęła stanu {desiredStatus}.");
                Thread.Sleep(100);
            }
        }

        public void Dispose() { }
    }

    public class ServiceBase
    {
        private EventLog eventLog;

        public string ServiceName { get; set; }

        public EventLog EventLog => eventLog ?? (eventLog = new EventLog("Application", ".", ServiceName));

        protected virtual void OnStart(string[] args) { }

        protected virtual void OnStop() { }

        internal static string StopFile(int pid) => Path.Combine(ServiceController.Root, pid + ".stop");

        /// <summary>Runs the service until ServiceController.Stop asks this process to end.</summary>
        public static void Run(ServiceBase service)
        {
            var stopFile = StopFile(Process.GetCurrentProcess().Id);
            // OnStart always receives an empty array in this stub.
            service.OnStart(new string[0]);
            while (!File.Exists(stopFile))
                Thread.Sleep(200);
            File.Delete(stopFile);
            service.OnStop();
        }
    }
}
