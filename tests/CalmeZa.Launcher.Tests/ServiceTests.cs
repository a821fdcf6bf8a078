/*
 * Tests registering the launcher as a Windows service under a name built from the instance id,
 * running it, and removing it, plus the texts of the service settings window. Each helper call is
 * wrapped in ClosingMessageBoxes and its boolean result is asserted, so both success and the
 * expected refusals are checked. Stopping the service must end the server started with this
 * instance's id but leave the one whose id has an extra X.
 */
using System;
using System.IO;
using System.ServiceProcess;
using Xunit;

namespace CalmeZa.Launcher.Tests
{
    public class ServiceTests : LauncherTest
    {
        [Fact]
        public void ServiceIsInstalledStartedStoppedAndRemoved()
        {
            // Mono's registry lacks the Run key that every Windows has.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"));
            var name = "IxsaRen" + Program.ider;
            var exe = Path.Combine(BinDir, "CalmeZa.Launcher.exe");
            File.WriteAllText(Path.Combine(BinDir, "ider.jm"), Program.ider); // the service is the instance of its program's folder

            Assert.True(ClosingMessageBoxes(() => ServiceHelper.InstallService(name, exe)));
            Assert.True(ServiceHelper.IsServiceRegistered(name));
            // Installing a name that is already registered must fail.
            Assert.False(ClosingMessageBoxes(() => ServiceHelper.InstallService(name, exe)));

            Assert.True(ClosingMessageBoxes(() => ServiceHelper.StartService(name)));
            Assert.Equal(ServiceControllerStatus.Running, new ServiceController(name).Status);
            // Started while the service runs, so the stop below is what must end this server and
            // only this one.
            var mine = StartServer(FreePort(), Program.ider);
            var other = StartServer(FreePort(), "X" + Program.ider);
            Assert.True(ClosingMessageBoxes(() => ServiceHelper.StopService(name)));
            Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController(name).Status);
            Assert.True(mine.WaitForExit(5000));
            Assert.False(other.HasExited);
            other.Kill();

            Assert.True(ClosingMessageBoxes(() => ServiceHelper.UninstallService(name)));
            Assert.False(ServiceHelper.IsServiceRegistered(name));
            // Once the service is removed, starting it by name must fail.
            Assert.False(ClosingMessageBoxes(() => ServiceHelper.StartService(name)));
        }

        [Fact]
        public void ServiceWindowShowsTextFromResources()
        {
            // A fresh form with no service installed under its name, so the name label ends with
            // the not-installed marker.
            using (var form = new ServiceSettingsForm())
            {
                Assert.Contains("administratora", form.Controls["label4"].Text);
                Assert.NotNull(form.Icon);
                Assert.EndsWith("(Nie zainstalowana)", form.Controls["lServiceName"].Text);
            }
        }
    }
}
