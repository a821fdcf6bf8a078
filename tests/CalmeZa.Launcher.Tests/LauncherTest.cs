using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalmeZa.Launcher.Tests
{
    /// <summary>
    /// Each test runs in a new working folder, as the launcher runs in its own, with the server stand-in in IERP/ at version 1.0.
    /// </summary>
    public abstract class LauncherTest : IDisposable
    {
        protected static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        protected static readonly string UpdatesDir = Path.Combine(Path.GetTempPath(), "launcher-updates-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The port is chosen once from FreePort and bound by updateServer in the static
        /// constructor, so all tests share this one update server.
        /// </summary>
        protected static readonly string UpdatePrefix = $"http://127.0.0.1:{FreePort()}/";
        private static readonly HttpListener updateServer = new HttpListener();
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));

        static LauncherTest()
        {
            // The update API, served from UpdatesDir as `python3 -m http.server` would.
            Directory.CreateDirectory(UpdatesDir);
            updateServer.Prefixes.Add(UpdatePrefix);
            updateServer.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    var context = updateServer.GetContext();
                    // A request path maps to a file under UpdatesDir, so GET /ierp.json reads
                    // UpdatesDir/ierp.json; a missing file is answered with 404 and an empty body.
                    var file = Path.Combine(UpdatesDir, context.Request.Url.AbsolutePath.Trim('/'));
                    var found = File.Exists(file);
                    context.Response.StatusCode = found ? 200 : 404;
                    var bytes = found ? File.ReadAllBytes(file) : new byte[0];
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            Environment.SetEnvironmentVariable("IERP_UPDATE_API", UpdatePrefix + "ierp.json");
            // The test binaries folder is prepended with the Unix ':' separator, so programs
            // started by name are found there first.
            Environment.SetEnvironmentVariable("PATH", BinDir + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        protected LauncherTest()
        {
            WriteServer(Path.Combine(Dir, "IERP"), "1.0");
            // Changing the working directory makes Form1's relative settings.jm land in Dir, and
            // ExeDir points Form1 at the IERP folder created here.
            Directory.SetCurrentDirectory(Dir);
            Form1.ExeDir = Dir;
            // A new id is picked for each test, so names built from it, such as Form1's
            // serviceName, differ between tests.
            Program.ider = Program.RandomString(5);
        }

        protected static void WriteServer(string folder, string version)
        {
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(BinDir, "CalmeZa.exe"), Path.Combine(folder, "CalmeZa.exe"));
            File.WriteAllText(Path.Combine(folder, "version.txt"), version);
        }

        /// <summary>Starts the server stand-in from IERP/ by hand, as the server of the instance <paramref name="ider"/>.</summary>
        protected Process StartServer(int port, string ider) =>
            Process.Start(Path.Combine(Dir, "IERP", "CalmeZa.exe"), $"--urls \"http://*:{port}\" --ierp:appType=Test --ider={ider}");

        protected static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the OS pick a free port, and the listener is stopped so the caller can
            // bind that port.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Retries until the server stand-in answers GET /version.</summary>
        protected static async Task<string> WaitForServer(int port)
        {
            using (var client = new System.Net.Http.HttpClient())
                for (int i = 0; ; i++)
                {
                    // Up to 100 failed attempts are retried 200 ms apart, about 20 s in all; the
                    // 101st failure is not caught and propagates.
                    try { return await client.GetStringAsync($"http://localhost:{port}/version"); }
                    catch (Exception) when (i < 100) { await Task.Delay(200); }
                }
        }

        /// <summary>Runs the action while a timer on this thread closes every message box it opens.</summary>
        protected static T ClosingMessageBoxes<T>(Func<T> action)
        {
            using (var timer = new Timer { Interval = 200 })
            {
                // The WinForms timer ticks through this thread's message loop, so it can close
                // dialogs only while the action pumps messages, as a modal ShowDialog does.
                timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().ForEach(f => f.Close());
                timer.Start();
                return action();
            }
        }

        public void Dispose()
        {
            IERPHelper.Instance.Started = false;
            Services.UpdateService.IsBeta = false;
            var proc = IERPHelper.Instance.proc;
            if (proc != null && !proc.HasExited)
                proc.Kill();
            Task.Delay(1500).Wait(); // lets the restart loop of the server see that it was stopped
            Directory.SetCurrentDirectory(BinDir);
            Directory.Delete(Dir, true);
        }
    }
}
