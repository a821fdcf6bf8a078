/*
 * Downloads IERP server updates as zip files and swaps them into the IERP folder. DlUpdateIfNeeded
 * asks the version API for the release (or the beta fields when IsBeta is set). When that version
 * differs from the running one, it downloads IERP_update_<version>.zip into the current directory,
 * raising progress and availability events and notifying the running server. DoUpdate, called by
 * IERPHelper.Start before each launch, extracts the newest such zip, keeps the old folder as
 * IERP_backup and moves the new one into place. All paths resolve against the current directory.
 */
using CalmeZa.Launcher.Models;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace CalmeZa.Launcher.Services
{
    public class UpdateService
    {

        static IERPHelper ierp = IERPHelper.Instance;
        public static event ProgressChangedHandler ProgressChanged;
        /// <summary>
        /// Receives total size (null when the response has no Content-Length), bytes so far, and
        /// percentage (null when the size is unknown).
        /// </summary>
        public delegate void ProgressChangedHandler(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage);
        /// <summary>
        /// Fires when available update is ready.
        /// </summary>
        public static event PropertyChangedEventHandler UpdateAvailable;
        /// <summary>
        /// Set after a download completes within the time limit; nothing in this class resets it.
        /// </summary>
        public static bool UpdateAvailalble = false;
        static HttpClient client = new HttpClient();

        /// <summary>
        /// The version endpoint can be overridden through the IERP_UPDATE_API environment variable.
        /// </summary>
        static readonly string IerpVersionApi = Environment.GetEnvironmentVariable("IERP_UPDATE_API") ?? "https://updates.example/api/version/ierp";
        /// <summary>
        /// Wildcard pattern used both to find pending zips and to delete old ones.
        /// </summary>
        static readonly string filePrefix = "IERP_update_*";
        public static bool IsBeta = false;

        /// <summary>
        /// Applies the newest downloaded update.
        /// </summary>
        public static async System.Threading.Tasks.Task DoUpdate()
        {
            // Only the newest zip by last-write time is applied; with none present, the method
            // returns and the existing IERP folder stays in use.
            var files = new System.IO.DirectoryInfo(System.IO.Directory.GetCurrentDirectory()).GetFiles(filePrefix, System.IO.SearchOption.TopDirectoryOnly);
            if (files.Length == 0)
                return;



            var updateFile = files.OrderByDescending(x => x.LastWriteTime).First();
            string ierpUpdate = "IERP_update";
            string ierpBackup = "IERP_backup";

            // A leftover extraction folder is removed first because ExtractToDirectory throws when
            // a destination file already exists.
            if (System.IO.Directory.Exists(ierpUpdate))
                System.IO.Directory.Delete(ierpUpdate, true);

            System.IO.Compression.ZipFile.ExtractToDirectory(updateFile.FullName, ierpUpdate);
            if (System.IO.Directory.Exists(ierpBackup))
                System.IO.Directory.Delete(ierpBackup, true);
            await Task.Delay(3000);
            // The live folder is renamed to IERP_backup, replacing any earlier backup, and the
            // extracted files then take its name; the zip is deleted last, so a failure before
            // that leaves it for the next call to retry.
            if (System.IO.Directory.Exists(IERPHelper.WorkingDirectory))
                System.IO.Directory.Move(IERPHelper.WorkingDirectory, ierpBackup);
            await Task.Delay(5000);
            System.IO.Directory.Move(ierpUpdate, IERPHelper.WorkingDirectory);
            System.IO.File.Delete(updateFile.FullName);

        }

        /// <summary>
        /// Returns the version data only when the file is in place. It returns null when the check
        /// fails, the version matches, or the download fails or takes over two minutes; in that
        /// case any file with the target name is deleted. A file that already has the target name
        /// counts as a completed download.
        /// </summary>
        public static async Task<CalmeZa.Launcher.Models.UpdateData> DlUpdateIfNeeded(string currentVersion)
        {
            var versionResponse = await CheckForIerpUpdates(currentVersion); //Launcher checks app version

            if (versionResponse == null)
                return null;

            string filename = "IERP_update_" + (IsBeta ? versionResponse.VersionBeta : versionResponse.Version) +".zip";

            try
            {
                var timeoutTask = Task.Delay(TimeSpan.FromMinutes(2));
                var dlTask = DownloadZipFromUrl(IsBeta ? versionResponse.DlPathBeta : versionResponse.DlPath, filename);

                // WhenAny does not cancel the download on timeout, it only stops waiting; a task
                // still running or faulted at that point counts as a failure.
                await Task.WhenAny(dlTask, timeoutTask);
                if (dlTask.Status != TaskStatus.RanToCompletion)
                    throw new Exception("Problem przy pobieraniu aktualizacji...");
                UpdateAvailalble = true;
            }
            catch (Exception ex)
            {
                if (System.IO.File.Exists(filename))
                    System.IO.File.Delete(filename);
                return null;
            }


            return versionResponse;


        }

        private static async Task<UpdateData> CheckForIerpUpdates(string currentVersion)
        {

            try
            {
                var response = await client.GetFromJsonAsync<UpdateData>(IerpVersionApi);
                // Example: running 1.2.0 with API Version 1.2.0 returns null; 1.3.0 returns the
                // response. Only equality is checked, so any different version, older included,
                // counts as an update.
                if (currentVersion == (IsBeta ? response.VersionBeta : response.Version))
                    return null;
                return response;
            }
            catch (Exception ex)
            {
                Logger.Log($"CheckForIerpUpdates\r\n{ex}");
                return null;
            }
        }

        /// <summary>
        /// Returns at once if the target zip exists. Otherwise it deletes older update zips and
        /// streams the body into a temp file in 8 KB chunks. Only after the stream ends is the file
        /// moved to its final name, so DoUpdate never finds a half-written zip matching the update
        /// pattern.
        /// </summary>
        private static async Task DownloadZipFromUrl(string url, string updateFileName)
        {
            if (System.IO.File.Exists(updateFileName))
                return;
            try
            {
                foreach (var deleteFile in System.IO.Directory.GetFiles(System.IO.Directory.GetCurrentDirectory(), filePrefix))
                    System.IO.File.Delete(deleteFile);
            }
            catch (Exception ex)
            {
                //nie trzeba się przejmować, przy kolejnym restarcie usuną się te co zostały
            }

            var tmpFileName = System.IO.Path.GetTempFileName();
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            using (var ms = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
            using (var fileStream = new System.IO.FileStream(tmpFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 8192, true))
            {
                var totalDownloadSize = response.Content.Headers.ContentLength;
                var buffer = new byte[8192];
                var totalBytesRead = 0L;
                var readCount = 0L;
                var isMoreToRead = true;
                do
                {
                    await Console.Out.WriteLineAsync($"READING");
                    var bytesRead = await ms.ReadAsync(buffer, 0, buffer.Length);
                    if (bytesRead == 0)
                    {
                        isMoreToRead = false;
                        TriggerProgressChanged(totalDownloadSize, totalBytesRead);
                        continue;
                    }

                    await fileStream.WriteAsync(buffer, 0, bytesRead);

                    totalBytesRead += bytesRead;
                    readCount += 1;

                    // Progress fires every 100 reads (at most about 800 KB) and once more when the
                    // stream ends.
                    if (readCount % 100 == 0)
                        TriggerProgressChanged(totalDownloadSize, totalBytesRead);
                }
                while (isMoreToRead);
            }

            System.IO.File.Move(tmpFileName, updateFileName);

            // Raised with a null sender and an empty property name, then the running server is
            // asked to show the update message.
            UpdateAvailable?.Invoke(null, new PropertyChangedEventArgs(""));
            ierp.ShowUpdateNotification();
        }

        /// <summary>
        /// Example: 409600 of 819200 bytes gives 50.0; with no Content-Length the percentage stays
        /// null.
        /// </summary>
        private static void TriggerProgressChanged(long? totalDownloadSize, long totalBytesRead)
        {
            if (ProgressChanged == null)
                return;

            double? progressPercentage = null;
            if (totalDownloadSize.HasValue)
                progressPercentage = Math.Round((double)totalBytesRead / totalDownloadSize.Value * 100, 2);

            ProgressChanged?.Invoke(totalDownloadSize, totalBytesRead, progressPercentage);
        }

    }
}
