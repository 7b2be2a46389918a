/*
 * Handles self-update: it fetches a JSON manifest with version, changelog and download URL,
 * compares dotted version strings numerically, and downloads an installer to the temp folder. The
 * manifest URL comes from the 'url actualizaciones' setting, or the default when that setting is
 * blank. After downloading with percentage progress, the installer is launched and this process
 * exits. One static HttpClient is shared by both network calls. A caller can pass the manifest's
 * Version and CurrentVersion to IsNewerVersion before starting the download.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IO;

namespace Sysavan.Services
{
    public class UpdateInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("changelog")]
        public System.Collections.Generic.List<string> Changelog { get; set; }

        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; }
    }

    public static class UpdateService
    {
        private static readonly string DefaultUpdateUrl = "https://updates.example/update_info.json";
        /// <summary>
        /// The setting is read on every access, so a changed URL takes effect on the next check.
        /// </summary>
        private static string UpdateUrl
        {
            get
            {
                string url = ConfigService.ReadConfig("url actualizaciones");
                return string.IsNullOrWhiteSpace(url) ? DefaultUpdateUrl : url;
            }
        }
        public static readonly string CurrentVersion = "3.0.0";
        private static readonly HttpClient client = new HttpClient();

        public static async Task<UpdateInfo> CheckForUpdatesAsync()
        {
            try
            {
                var response = await client.GetAsync(UpdateUrl);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // The manifest is parsed only on a success status. Failed requests and
                    // exceptions fall through to the null return.
                    return JsonConvert.DeserializeObject<UpdateInfo>(json);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error checking for updates: " + ex.Message);
            }
            return null;
        }

        public static bool IsNewerVersion(string remoteVersion, string localVersion)
        {
            try
            {
                var remoteParts = remoteVersion.Split('.');
                var localParts = localVersion.Split('.');
                int maxLen = Math.Max(remoteParts.Length, localParts.Length);

                for (int i = 0; i < maxLen; i++)
                {
                    // Missing parts count as 0 and parts are compared left to right. '3.1' against
                    // '3.0.0' is newer, while '3.0' against '3.0.0' is equal and gives false. A
                    // non-numeric part such as '0-beta' makes int.Parse throw, which gives false.
                    int r = i < remoteParts.Length ? int.Parse(remoteParts[i]) : 0;
                    int l = i < localParts.Length ? int.Parse(localParts[i]) : 0;

                    if (r > l) return true;
                    if (r < l) return false;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static async Task DownloadAndInstallUpdateAsync(string downloadUrl, IProgress<int> progress, string version = null)
        {
            try
            {
                // Without a version the installer is saved as 'Sysavan Update.exe'; with '3.1.0'
                // it becomes 'Sysavan v.3.1.0.exe'. An existing file with that name is
                // overwritten.
                var fileName = string.IsNullOrEmpty(version) ? "Sysavan Update.exe" : $"Sysavan v.{version}.exe";
                var tempFile = Path.Combine(Path.GetTempPath(), fileName);
                using (var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // ContentLength is null when the server sends no length, and then no progress
                    // is reported.
                    var totalBytes = response.Content.Headers.ContentLength;

                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        var totalRead = 0L;
                        var buffer = new byte[8192];
                        var isMoreToRead = true;

                        do
                        {
                            var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                            if (read == 0)
                            {
                                isMoreToRead = false;
                            }
                            else
                            {
                                await fileStream.WriteAsync(buffer, 0, read);
                                totalRead += read;

                                if (totalBytes.HasValue)
                                {
                                    // Multiplying before dividing, in long arithmetic, keeps the
                                    // percentage from truncating to 0. For example, 4096 of 8192
                                    // bytes reports 50.
                                    int percentage = (int)((totalRead * 100) / totalBytes.Value);
                                    progress?.Report(percentage);
                                }
                            }
                        } while (isMoreToRead);
                    }
                }

                // Execute the downloaded installer
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = tempFile,
                    UseShellExecute = true
                });

                // The process ends right after launching the installer, so this method does not
                // return normally on success.
                System.Environment.Exit(0); // Close current app to allow update
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error downloading update: " + ex.Message);
                // Unlike CheckForUpdatesAsync, download errors are printed and rethrown to the
                // caller.
                throw;
            }
        }
    }
}
