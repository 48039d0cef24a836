/*
 * Downloads an installer over HTTP to a fixed file in the temp folder while reporting progress,
 * then starts it with silent-install switches. DownloadInstallerAsync returns the path that
 * LaunchInstallerSilently expects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace SerialPortWPF.Services
{
    public static class UpdateService
    {
        /// <summary>
        /// One shared client serves every download, with the system proxy bypassed and a ten-minute
        /// timeout.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            Timeout = TimeSpan.FromMinutes(10)
        };

        // Downloads the installer to %TEMP%. progress: fraction received, or -1 when the total size is unknown
        public static async Task<string> DownloadInstallerAsync(string url, IProgress<double> progress = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "IxvetraBasculaUpdate");
            Directory.CreateDirectory(dir);

            string dest = Path.Combine(dir, "SerialPortWPF_Setup.exe");
            // A leftover file is removed first; if that fails, FileMode.Create still truncates it
            // when it is opened.
            try { if (File.Exists(dest)) File.Delete(dest); } catch { }

            // Reading only the headers first lets the body be streamed to disk in 81920-byte
            // blocks rather than held whole in memory; a non-success status throws before the
            // output file is opened.
            using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                var total = resp.Content.Headers.ContentLength;
                using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                {
                    var buffer = new byte[81920];
                    long read = 0;
                    int n;
                    while ((n = await src.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await fs.WriteAsync(buffer, 0, n).ConfigureAwait(false);
                        read += n;
                        if (progress != null)
                            progress.Report(total.HasValue && total.Value > 0 ? (double)read / total.Value : -1);
                    }
                }
            }

            return dest;
        }

        // Runs installer silently and returns. Caller should then close the app.
        public static void LaunchInstallerSilently(string installerPath)
        {
            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS",
                UseShellExecute = true
            };
            Process.Start(psi);
        }
    }
}
