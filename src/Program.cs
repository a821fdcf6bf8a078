/*
 * Entry point that picks a mode from the arguments: service install or uninstall, running as a
 * Windows service, or the interactive launcher. The service and interactive modes first load or
 * create the instance identifier ider, which names the single-instance mutex, the service and the
 * server processes this launcher owns. Service mode only starts a second copy of this executable
 * with the arguments true fromService. That copy takes the mutex, waits a minute, cleans up
 * leftover servers and opens Form1.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CalmeZa.Launcher
{
    static class Program
    {
        /// <summary>
        /// Instance identifier read from or written to ider.jm; empty until SetInstanceIdentifier
        /// runs.
        /// </summary>
        public static string ider = "";
        /// <summary>
        /// Parsed from the first argument in interactive mode; bool.Parse accepts only true or
        /// false, in any letter case.
        /// </summary>
        public static bool autostart = false;

        public static string exePath => Application.ExecutablePath;

        [STAThread]
        static void Main(string[] args)
        {
            // --install needs exactly three arguments (flag, name, path) and --uninstall exactly
            // two; other counts fall through to the later checks.
            if (args.Length >= 2)
            {
                if (args[0] == "--install" && args.Length == 3)
                {
                    string serviceName = args[1];
                    string exePath = args[2];
                    ServiceHelper.InstallService(serviceName, exePath);
                    return;
                }
                else if (args[0] == "--uninstall" && args.Length == 2)
                {
                    ServiceHelper.UninstallService(args[1]);
                    return;
                }
            }
            if (args.Contains("--service"))
            {
                // A Windows service starts with the system directory as its current directory, so
                // it is switched to the executable's folder, where ider.jm and the update files
                // live.
                System.IO.Directory.SetCurrentDirectory(Path.GetDirectoryName(exePath));
                SetInstanceIdentifier();
                ServiceBase.Run(new WindowsFormsService());
                return;
            }

            SetInstanceIdentifier();
            // Grants Everyone full control so that processes under different accounts, such as the
            // service's child and a logged-in user, can open the same Global mutex name.
            var ms = new MutexSecurity();
            ms.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(
                WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow));
            var mutex = new Mutex(false, "Global\\IERP" + ider);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                mutex.SetAccessControl(ms);
            try
            {
                // Zero timeout: if another process with the same ider holds the mutex, this one
                // shows a message and exits instead of waiting.
                if (mutex.WaitOne(0, false))
                {
                    if (args.Length != 0)
                        autostart = bool.Parse(args[0]);
                    if (args.Length > 1)
                    {
                        if (args[1] == "fromService")
                            Thread.Sleep(TimeSpan.FromMinutes(1));
                    }
                    // Clears servers left from an earlier run; it is not awaited, so the form
                    // opens while the cleanup is still going.
                    IERPHelper.Instance.KillAllIerpProcess();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Form1());
                }
                else
                {
                    MessageBox.Show("Aplikacja jest już uruchomiona!");
                }
            }
            finally
            {
                mutex?.Close();
            }
        }
        /// <summary>
        /// The identifier persists in ider.jm in the current directory, so each installation folder
        /// keeps a stable five-character id across runs; a new one is generated only when the file
        /// is missing.
        /// </summary>
        private static void SetInstanceIdentifier()
        {
            var path = "ider.jm";
            //check if file exists
            if (!System.IO.File.Exists(path))
            {
                //create random string and save it to file
                var randomString = RandomString(5);
                System.IO.File.WriteAllText(path, randomString);
                ider = randomString;
            }
            else
            {
                //read random string from file
                ider = System.IO.File.ReadAllText(path);
            }
        }

        private static Random random = new Random();
        /// <summary>
        /// Builds a string of length characters, each drawn from A–Z and 0–9 by the shared Random.
        /// </summary>
        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Repeat(chars, length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// Service wrapper that shows no UI itself: OnStart launches this executable as a hidden
        /// child with the arguments true fromService, and OnStop kills that child and the server
        /// processes tagged with ider.
        /// </summary>
        public class WindowsFormsService : ServiceBase
        {
            private Process process;

            public WindowsFormsService()
            {
                this.ServiceName = "ABC" + ider;
            }

            protected override void OnStart(string[] args)
            {
                System.IO.Directory.SetCurrentDirectory(Path.GetDirectoryName(exePath));
                try
                {
                    process = new Process();
                    process.StartInfo.FileName = exePath;
                    process.StartInfo.WorkingDirectory = Path.GetDirectoryName(exePath);
                    process.StartInfo.Arguments = "true fromService";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    EventLog.WriteEntry("Usługa uruchomiła: " + process.StartInfo.FileName, EventLogEntryType.Information);
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("Błąd uruchamiania usługi: " + ex.Message, EventLogEntryType.Error);
                }
            }

            protected override void OnStop()
            {
                try
                {
                    process.Kill();
                    IERPHelper.Instance.KillAllIerpProcess();
                    // Gives the unawaited KillAllIerpProcess five seconds to work before the
                    // service reports that it has stopped.
                    Thread.Sleep(5000);
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("Błąd zamykania procesu: " + ex.Message, EventLogEntryType.Warning);
                }
                EventLog.WriteEntry("Usługa została zatrzymana.", EventLogEntryType.Information);
            }
        }
    }
}
