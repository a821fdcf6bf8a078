/*
 * Controls a child IERP server process and the HTTP endpoints it exposes on localhost. Start
 * launches the executable from the IERP folder with port, app type, database and
 * instance-identifier arguments. A background task then relaunches it whenever it exits while
 * Started is true. Stop clears that flag, asks the server to exit over HTTP, and kills it if it is
 * still alive after about fifteen seconds. The shared static client must be set by InitHttpClient
 * before GetCurrentVersion, Stop's exit request or ShowUpdateNotification use it.
 * KillAllIerpProcess finds leftover servers through WMI by this instance's ider, while
 * KillAllSubiektProcesses kills only same-named processes owned by the current user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static CalmeZa.Launcher.Services.UpdateService;

namespace CalmeZa.Launcher
{
    /// <summary>
    /// Single instance reached through Instance and created on first access; the private
    /// constructor keeps other code from creating more.
    /// </summary>
    public class IERPHelper
    {
        private IERPHelper() { }

        private static IERPHelper instance = null;
        public static IERPHelper Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new IERPHelper();
                }
                return instance;
            }
        }

        /// <summary>
        /// Restart flag read by the watcher task in Start: while true, a process exit triggers a
        /// relaunch, and Stop sets it false so the exit it causes is final.
        /// </summary>
        public bool Started { get; set; }
        public const string WorkingDirectory = "IERP";
        /// <summary>
        /// Most recently launched server process; null until Start's background task runs, and
        /// replaced on every relaunch.
        /// </summary>
        public Process proc;
        /// <summary>
        /// Static, so it is shared by GetCurrentVersion, Stop and ShowUpdateNotification; null
        /// until InitHttpClient runs.
        /// </summary>
        public static HttpClient client;

        /// <summary>
        /// Disposes any earlier client and creates a new one with a localhost base address on the
        /// given port, so relative paths such as version or exit go to that server.
        /// </summary>
        public void InitHttpClient(int port)
        {
            client?.Dispose();
            client = new HttpClient();
            client.BaseAddress = new Uri($"http://localhost:{port}");
        }

        public async Task<string> GetCurrentVersion()
        {
            // Returns the raw response body as the version string; a failed request throws to the
            // caller.
            return await client.GetStringAsync("version");
        }


        /// <summary>
        /// Kills same-named processes only when WMI reports their owner as the current user name,
        /// compared case-insensitively; processes of other users, or whose owner cannot be read
        /// (null), are skipped with a console message. Each process has its own try, so one failure
        /// does not stop the loop.
        /// </summary>
        public void KillAllSubiektProcesses()
        {
            var curUser = Environment.UserName;
            var subiektProcs = Process.GetProcessesByName("Subiekt");
            foreach (var subiektProc in subiektProcs)
            {
                try
                {
                    string owner = GetProcessOwner(subiektProc.Id);

                    if (owner != null && owner.Equals(curUser, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!subiektProc.HasExited)
                        {
                            Console.WriteLine($"Zabijam Subiekt (PID: {subiektProc.Id}), właściciel: {owner}");
                            subiektProc.Kill();
                            // Blocks until the process is gone, so it has ended before the method
                            // returns.
                            subiektProc.WaitForExit();
                        }
                    }
                    else
                    {
                        Console.WriteLine($"Pomijam Subiekt (PID: {subiektProc.Id}), właściciel: {owner}");
                    }}
                catch (System.ComponentModel.Win32Exception ex)
                {
                    Console.WriteLine($"Brak uprawnień do Subiekt (PID: {subiektProc.Id}): {ex.Message}");
                }
                catch (InvalidOperationException ex)
                {
                    Console.WriteLine($"Proces Subiekt (PID: {subiektProc.Id}) już nie istnieje: {ex.Message}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Błąd przy zabijaniu Subiekt (PID: {subiektProc.Id}): {ex.Message}");
                }
            }

        }

        /// <summary>
        /// Queries Win32_Process for the PID and calls its GetOwner method, which fills a
        /// two-element array whose element 0 is the user name. A non-zero return code or any WMI
        /// exception yields null, which the caller treats as not owned.
        /// </summary>
        private string GetProcessOwner(int processId)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Process WHERE ProcessId = {processId}"))
                using (var processList = searcher.Get())
                {
                    foreach (ManagementObject obj in processList)
                    {
                        string[] username = new string[2];
                        var result = Convert.ToInt32(obj.InvokeMethod("GetOwner", username));
                        if (result == 0) // Poprawna odpowiedź WMI
                        {
                            return username[0]; // Sprawdzamy użytkownika
                        }
                    }
                }
            }
            catch
            {
                // Odczyt WMI może czasami zawieść, ignorujemy takie procesy
            }
            return null;
        }


        /// <summary>
        /// Returns the first command line of a process with that image name that contains
        /// ider={Program.ider}, or null if none matches or WMI fails. Backslashes and single quotes
        /// are escaped because the name sits inside a quoted WQL string literal.
        /// </summary>
        static string GetCommandLine(string processName)
        {
            try
            {
                var escapedName = processName.Replace("\\", "\\\\").Replace("'", "\\'");
                string query = $"SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = '{escapedName}'";

                using (var searcher = new ManagementObjectSearcher(query))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject process in results)
                    {
                        if (process["CommandLine"] != null && process["CommandLine"].ToString().Contains($"ider={Program.ider}"))
                        {
                            return process["CommandLine"].ToString();
                        }
                    }
                }
            }
            catch (System.UnauthorizedAccessException)
            {
                Console.WriteLine("Brak uprawnień do odczytu CommandLine dla procesu systemowego.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Błąd odczytu CommandLine: " + ex.Message);
            }
            return null; // Proces nie znaleziony lub brak uprawnień
        }
        /// <summary>
        /// Two-step shutdown of servers tagged with this instance's ider: an HTTP exit request to
        /// the one found by GetCommandLine, then a forced kill of every match still present. It
        /// returns void, so callers cannot wait for it to finish.
        /// </summary>
        public async void KillAllIerpProcess()
        {
            try
            {

                var cmdArgs = GetCommandLine("CalmeZa.exe");
                if (cmdArgs != null && cmdArgs.Contains($"ider={Program.ider}"))
                {
                    var matched = portRegex.Match(cmdArgs);
                    var port = matched.Groups[1].Value;
                    using (var tmpClient = new HttpClient()
                    {
                        BaseAddress = new Uri("http://localhost:" + port)
                    })
                        _ = await tmpClient.GetAsync("exit");
                    // Gives the server three seconds to shut down before the kill pass.
                    await Task.Delay(3000);
                }
            }
            catch (Exception ex)
            {
            }

            try
            {
                ManagementClass processClass = new ManagementClass("Win32_Process");
                var procInstances = processClass.GetInstances();
                foreach (ManagementObject proc in procInstances)
                {
                    // Walks every process instance and skips those whose command line lacks this
                    // instance's ider or cannot be read (reading a null command line throws and is
                    // caught), so servers of other launcher instances survive.
                    if (proc["Name"].Equals("CalmeZa.exe"))
                    {
                        try
                        {
                            if (!proc["CommandLine"].ToString().Contains($"ider={Program.ider}"))
                                continue;
                        }
                        catch (Exception ex)
                        {
                            continue;
                        }
                        var pid = Convert.ToInt32(proc["ProcessId"]);
                        if (pid != 0)//sometimes we get process with id=0, so we want to avoid that
                            Process.GetProcessById(pid).Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Applies any downloaded update first, with errors only shown in a message box. It returns
        /// false if the folder or executable is missing, otherwise true as soon as the watcher task
        /// is queued; true does not mean the server came up.
        /// </summary>
        public async Task<bool> Start(int port, string selectedAppType, string databaseName)
        {
            try
            {
                await Services.UpdateService.DoUpdate();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
            }


            var fullPath = Path.Combine(Form1.ExeDir, WorkingDirectory);
            var exePath = Path.Combine(fullPath, "CalmeZa.exe");
            if (!Directory.Exists(fullPath) || !File.Exists(exePath))
                return false;

            var psi = new ProcessStartInfo();
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.FileName = exePath;
            psi.WorkingDirectory = fullPath;
            psi.Arguments = $"--urls \"http://*:{port}\" --ierp:appType={selectedAppType}";
            if (!string.IsNullOrWhiteSpace(databaseName))
                psi.Arguments += " --ierp:dbName=\"" + databaseName + "\"";

            if (!string.IsNullOrEmpty(Program.ider))
                psi.Arguments += $" --ider={Program.ider}";

            // The watcher blocks on WaitForExit, waits a second, and calls Start again while
            // Started is true, which reruns the update step and launches a new process; a launch
            // exception also retries while Started is true. The recursive Start call is not
            // awaited.
            Task.Run(async () =>
            {
                try
                {
                    proc = Process.Start(psi);
                    this.Started = true;
                    proc.WaitForExit();
                    await Task.Delay(System.TimeSpan.FromSeconds(1));
                    if (this.Started)
                        Start(port, selectedAppType, databaseName);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    if (this.Started)
                        Start(port, selectedAppType, databaseName);
                }
            });
            return true;
        }

        /// <summary>
        /// Reads proc directly, so a process must have been launched by Start first.
        /// </summary>
        public bool IsIerpRuning => !proc.HasExited;

        /// <summary>
        /// Clears Started before anything else so the watcher does not relaunch the process this
        /// method ends. Returns at once when no process exists or it has already exited; otherwise
        /// sends exit with errors ignored, then polls five times at three-second intervals (about
        /// 15 s) before killing.
        /// </summary>
        public async Task Stop()
        {
            this.Started = false;
            if (proc == null)
                return;

            int tries = 0;
            if (proc.HasExited)
                return;
            try
            {
                await client.GetAsync("exit");
            }
            catch (Exception ex)
            {

            }
            while (tries < 5)
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
                if (proc.HasExited)
                    return;
                tries++;
            }
            proc.Kill();
        }

        /// <summary>
        /// Because .* is greedy, the group captures the digits after the last colon that follows
        /// urls.
        /// </summary>
        static Regex portRegex = new Regex(@"urls.*:(\d+)");

        /// <summary>
        /// Sends the message as the text query parameter to the server's notification endpoint; the
        /// request is neither awaited nor checked.
        /// </summary>
        internal void ShowUpdateNotification()
        {
            var text = "Aktualizacja dostępna. Zrestartuj IERP na serwerze, żeby zaktualizować.";
            client.GetAsync("notification?text=" + text);
        }
    }
}
