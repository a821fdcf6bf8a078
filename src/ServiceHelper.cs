/*
 * Installs, removes, starts and stops a Windows service, reporting each outcome in message boxes.
 * Install and uninstall need administrator rights. Without them, each relaunches this executable
 * elevated with --install or --uninstall arguments, which Program.Main routes back here, and
 * returns false. Registration goes through sc.exe via RunCmd, which turns a non-zero exit code
 * into an exception that the caller catches. Install also removes this instance's autostart value
 * from the current user's Run key.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Security.Principal;

namespace CalmeZa.Launcher
{
    public static class ServiceHelper
    {
        /// <summary>
        /// Case-insensitive match against the names of all services on the machine.
        /// </summary>
        public static bool IsServiceRegistered(string serviceName)
        {
            var services = ServiceController.GetServices();
            return services.Any(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsUserAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        public static bool InstallService(string serviceName, string exePath)
        {
            // Removes the per-user autostart value named with this instance's ider; a missing
            // value is ignored because throwOnMissingValue is false. This runs before the
            // elevation check, so the unelevated caller does it too.
            var rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            try
            {
                rk.DeleteValue("IERPLauncher" + Program.ider, false);
            }
            catch (Exception ex)
            {

            }
            rk.Close();
            rk.Dispose();

            // The elevated relaunch runs on its own, so this returns false at once even if the
            // elevated copy later installs the service.
            if (!IsUserAdministrator())
            {
                RestartAsAdmin($"--install \"{serviceName}\" \"{exePath}\"");
                return false;
            }
            try
            {
                if (IsServiceRegistered(serviceName))
                {
                    MessageBox.Show($"Usługa {serviceName} już jest zainstalowana!", "Informacja", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // sc.exe needs the space after binPath= and start=. The binary path carries
                // --service so Main runs in service mode, and start= auto makes the service start
                // at boot.
                RunCmd($"create \"{serviceName}\" binPath= \"{exePath} --service\" start= auto");

                // Double quotes are stripped from the database name so it cannot close the quoted
                // description argument early; a null name leaves that part of the text empty.
                RunCmd($"description \"{serviceName}\" \"Baza: " + Form1.DatabaseName?.Replace("\"", "") + $" Usługa na potrzeby uruchamiania integracji IxsaRen\"");
                MessageBox.Show($"Usługa {serviceName} została zainstalowana i uruchomi się po restarcie.");
                return true;

            }
            catch (Exception ex)
            {
                MessageBox.Show($"Błąd instalacji usługi: {ex.Message}", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        public static bool UninstallService(string serviceName)
        {
            if (!IsUserAdministrator())
            {
                RestartAsAdmin($"--uninstall \"{serviceName}\"");
                return false;
            }
            try
            {
                if (!IsServiceRegistered(serviceName))
                {
                    MessageBox.Show($"Usługa {serviceName} nie jest zainstalowana.", "Informacja", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                RunCmd($"delete \"{serviceName}\"");
                MessageBox.Show($"Usługa {serviceName} została usunięta!");
                return true;

            }
            catch (Exception ex)
            {
                MessageBox.Show($"Błąd usuwania usługi: {ex.Message}", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Starts only a stopped service and waits up to 10 s for Running; a timeout or unknown
        /// service name throws and becomes a false result with an error box. Any other state is
        /// reported as already running and returns true.
        /// </summary>
        public static bool StartService(string serviceName)
        {
            try
            {
                using (var svc = new ServiceController(serviceName))
                {
                    if (svc.Status == ServiceControllerStatus.Stopped)
                    {
                        svc.Start();
                        svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                        MessageBox.Show($"Usługa {serviceName} została uruchomiona.");
                    }
                    else
                    {
                        MessageBox.Show($"Usługa {serviceName} już działa.");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Błąd uruchamiania usługi: {ex.Message}", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Mirrors StartService: stops only a running service, waits up to 10 s for Stopped, and
        /// treats any other state as already stopped.
        /// </summary>
        public static bool StopService(string serviceName)
        {
            try
            {
                using (var svc = new ServiceController(serviceName))
                {
                    if (svc.Status == ServiceControllerStatus.Running)
                    {
                        svc.Stop();
                        svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        MessageBox.Show($"Usługa {serviceName} została zatrzymana.");

                    }
                    else
                    {
                        MessageBox.Show($"Usługa {serviceName} już jest wyłączona.");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Błąd zatrzymywania usługi: {ex.Message}", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// UseShellExecute with the runas verb asks Windows for elevation through a UAC prompt; if
        /// the user declines, Process.Start throws and the fallback message is shown.
        /// </summary>
        private static void RestartAsAdmin(string arguments)
        {
            try
            {
                var startInfo = new ProcessStartInfo()
                {
                    FileName = Application.ExecutablePath,
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = "runas"
                };

                Process.Start(startInfo);
            }
            catch
            {
                MessageBox.Show("Musisz uruchomić program jako administrator!", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs sc.exe with no window and blocks until it exits; exit code 0 is success, and any
        /// other code throws an exception carrying that code.
        /// </summary>
        private static void RunCmd(string command)
        {
            using (Process process = Process.Start(new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = command,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }))
            {
                process.WaitForExit();
                int exitCode = process.ExitCode;
                if (exitCode != 0)
                {
                    throw new Exception($"Błąd CMD! Kod błędu: {exitCode}");
                }
            }
        }
    }
}
