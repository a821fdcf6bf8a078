/*
 * Tests the launcher's control of the server process: starting it with the chosen port, app type
 * and database, stopping it, restarting it after it dies, and killing only the servers of this
 * instance. Each test takes a fresh port from FreePort, and the tests that use the helper call
 * InitHttpClient with that port before Start. Process arguments are checked by reading the Linux
 * /proc command line.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CalmeZa.Launcher.Tests
{
    public class ServerTests : LauncherTest
    {
        /// <summary>
        /// The kernel stores the arguments separated by NUL characters, so they become spaces here
        /// and a run of flags can be matched as one string.
        /// </summary>
        private static string CommandLine(Process process) => File.ReadAllText($"/proc/{process.Id}/cmdline").Replace('\0', ' ');

        [Fact]
        public async Task StartRunsServerWithSettingsAndStopEndsIt()
        {
            var port = FreePort();
            IERPHelper.Instance.InitHttpClient(port);
            Assert.True(await IERPHelper.Instance.Start(port, "Test", "Baza1"));

            // Both the server's own answer and the helper's version query must report 1.0, the
            // version of the test server program.
            Assert.Equal("1.0", await WaitForServer(port));
            Assert.Equal("1.0", await IERPHelper.Instance.GetCurrentVersion());
            var proc = IERPHelper.Instance.proc;
            Assert.Contains($"--urls http://*:{port} --ierp:appType=Test --ierp:dbName=Baza1 --ider={Program.ider}", CommandLine(proc));

            await IERPHelper.Instance.Stop();
            Assert.True(proc.HasExited);
            Assert.False(IERPHelper.Instance.Started);
        }

        [Fact]
        public async Task StartWithoutServerProgramReturnsFalse()
        {
            // Without the IERP folder there is no server program to run, so Start must return
            // false and leave Started unset.
            Directory.Delete("IERP", true);
            Assert.False(await IERPHelper.Instance.Start(FreePort(), "Test", ""));
            Assert.False(IERPHelper.Instance.Started);
        }

        [Fact]
        public async Task ServerThatExitsIsStartedAgain()
        {
            var port = FreePort();
            IERPHelper.Instance.InitHttpClient(port);
            await IERPHelper.Instance.Start(port, "Test", "");
            await WaitForServer(port);
            var first = IERPHelper.Instance.proc;

            // After the kill the helper must spawn a new process: WaitForServer succeeds again,
            // the process id differs, and the new one keeps the same app type.
            first.Kill();
            first.WaitForExit();
            Assert.Equal("1.0", await WaitForServer(port));
            Assert.NotEqual(first.Id, IERPHelper.Instance.proc.Id);
            Assert.Contains("--ierp:appType=Test", CommandLine(IERPHelper.Instance.proc));
        }

        [Fact]
        public async Task KillAllIerpProcessEndsOnlyThisInstancesServer()
        {
            int minePort = FreePort(), otherPort = FreePort();
            var mine = StartServer(minePort, Program.ider);
            // The second server's id differs only by a leading X, so "--ider=" plus this
            // instance's id does not match it.
            var other = StartServer(otherPort, "X" + Program.ider);
            await WaitForServer(minePort);
            await WaitForServer(otherPort);

            IERPHelper.Instance.KillAllIerpProcess();

            Assert.True(mine.WaitForExit(15000));
            await Task.Delay(5000); // the kill pass that follows the exit request, 3 s later
            Assert.False(other.HasExited);
            other.Kill();
        }
    }
}
