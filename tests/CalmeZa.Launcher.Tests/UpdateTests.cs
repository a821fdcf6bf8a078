/*
 * Tests the update flow: reading the offered versions from an ierp.json manifest, downloading the
 * matching zip only when it differs from the running version, and swapping the server folders when
 * the downloaded zip is applied. OfferUpdate publishes the manifest and zips in UpdatesDir; the
 * download writes IERP_update_<version>.zip in the working folder, which DoUpdate later unpacks
 * into IERP while moving the old folder to IERP_backup.
 */
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using CalmeZa.Launcher.Services;
using Xunit;

namespace CalmeZa.Launcher.Tests
{
    public class UpdateTests : LauncherTest
    {
        /// <summary>
        /// Publishes a zip for each version, building a server folder via WriteServer only when it
        /// is missing, then a manifest pointing at both zips through UpdatePrefix.
        /// </summary>
        private static void OfferUpdate(string version, string versionBeta)
        {
            foreach (var v in new[] { version, versionBeta })
            {
                var zip = Path.Combine(UpdatesDir, $"ierp-{v}.zip");
                // ZipFile.CreateFromDirectory throws if the zip exists; with equal versions, as in
                // OfferUpdate("3.0", "3.0"), the loop zips the same file twice.
                File.Delete(zip);
                var folder = Path.Combine(UpdatesDir, v);
                if (!Directory.Exists(folder))
                    WriteServer(folder, v);
                ZipFile.CreateFromDirectory(folder, zip);
            }
            File.WriteAllText(Path.Combine(UpdatesDir, "ierp.json"),
                $"{{\"version\":\"{version}\",\"versionBeta\":\"{versionBeta}\",\"dlPath\":\"{UpdatePrefix}ierp-{version}.zip\",\"dlPathBeta\":\"{UpdatePrefix}ierp-{versionBeta}.zip\"}}");
        }

        [Fact]
        public async Task DownloadsUpdateOnlyWhenVersionDiffers()
        {
            OfferUpdate("2.0", "2.1");
            var port = FreePort();
            IERPHelper.Instance.InitHttpClient(port);
            await IERPHelper.Instance.Start(port, "Test", "");
            await WaitForServer(port);
            // Progress keeps the last reported percentage; it stays null while no download runs.
            double? progress = null;
            UpdateService.ProgressChangedHandler onProgress = (total, read, percentage) => progress = percentage;
            UpdateService.ProgressChanged += onProgress;
            try
            {
                // The offer matches the given version 2.0, so nothing is downloaded and no
                // progress is reported.
                Assert.Null(await UpdateService.DlUpdateIfNeeded("2.0"));
                Assert.Null(progress);

                // The running server reports 1.0, which differs from the offered 2.0, so the zip
                // downloads to 100 %.
                var offered = await UpdateService.DlUpdateIfNeeded(await IERPHelper.Instance.GetCurrentVersion());
                Assert.Equal("2.0", offered.Version);
                Assert.True(File.Exists("IERP_update_2.0.zip"));
                Assert.Equal(100.0, progress);
                var notifications = Path.Combine("IERP", "notifications.txt");
                // Waits up to 50 polls of 200 ms, ten seconds in all, for the server to write a
                // non-empty notification.
                for (int i = 0; i < 50 && !(File.Exists(notifications) && File.ReadAllText(notifications).Length > 0); i++)
                    await Task.Delay(200);
                Assert.Contains("Aktualizacja dostępna", File.ReadAllText(notifications));

                UpdateService.IsBeta = true;
                // With IsBeta set the beta entry 2.1 is compared, and its zip replaces the earlier
                // 2.0 download.
                Assert.Equal("2.1", (await UpdateService.DlUpdateIfNeeded("2.0")).VersionBeta);
                Assert.True(File.Exists("IERP_update_2.1.zip"));
                Assert.False(File.Exists("IERP_update_2.0.zip"));

                // a download that the server refuses is no update, and is tried again at the next check
                OfferUpdate("3.0", "3.0");
                // The manifest still points at this zip, but the server can no longer deliver it.
                File.Delete(Path.Combine(UpdatesDir, "ierp-3.0.zip"));
                Assert.Null(await UpdateService.DlUpdateIfNeeded("2.0"));
                Assert.False(File.Exists("IERP_update_3.0.zip"));
            }
            finally
            {
                UpdateService.ProgressChanged -= onProgress;
            }
        }

        [Fact]
        public async Task DoUpdateSwapsServerFolders()
        {
            // The zip is named as a download of version 2.0 would be, so DoUpdate takes it as the
            // pending update.
            WriteServer("new", "2.0");
            ZipFile.CreateFromDirectory("new", "IERP_update_2.0.zip");

            await UpdateService.DoUpdate();

            Assert.Equal("2.0", File.ReadAllText(Path.Combine("IERP", "version.txt")));
            // The server that ran before the update, version 1.0, is kept as the backup.
            Assert.Equal("1.0", File.ReadAllText(Path.Combine("IERP_backup", "version.txt")));
            Assert.False(File.Exists("IERP_update_2.0.zip"));
        }
    }
}
