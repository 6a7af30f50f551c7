/*
 * Fills the WizardProgress shown by the UI while bringing the package in, moving ProgressPercent
 * from 0 to 100. The http and file copies update it per buffer through CopyAsync. A resource is
 * written in one go, so it jumps straight from 0 to 100. A failed copy deletes its partial output,
 * and UndoAsync deletes a finished one.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityInstaller.Analytics;

namespace CommunityInstaller
{
    /// <summary>
    /// Brings the package to OutputPath from InputPath: a "res:NAME" resource of this executable,
    /// an http(s) URL or a local file.
    /// </summary>
    class DownloadStep : IStep
    {
        public ILog Log { get; set; }
        public string Description => "Downloading package";
        public bool IsOptional => false;
        /// <summary>
        /// Setting Enabled has no effect; this step always runs.
        /// </summary>
        public bool Enabled { get => true; set { } }
        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }
        public IAnalytics Analytics { get; set; }
        public WindowsOSVersionPredicate OSCondition => null;
        public WizardProgress Progress { get; }
        public string InputPath { get; set; }
        public string OutputPath { get; set; }

        public DownloadStep(WizardProgress progress)
        {
            Progress = progress;
        }

        public async Task DoAsync(CancellationToken cancelToken)
        {
            Progress.MainText = "Downloading...";
            Progress.SubText = "Downloading package";
            Progress.ProgressPercent = 0;
            // The prefix check is case-sensitive; the rest of the string is the resource name.
            if (InputPath.StartsWith("res:"))
            {
                File.WriteAllBytes(OutputPath, new Resource(InputPath.Substring("res:".Length), "#10").ReadAll());
            }
            else if (Uri.TryCreate(InputPath, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                // A Windows path such as C:\pkg.7z also parses as an absolute URI with the file
                // scheme, which is why the scheme is checked and such paths fall through to the
                // local-file branch. ResponseHeadersRead streams the body instead of buffering it
                // in memory.
                using (var client = new HttpClient())
                using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancelToken))
                {
                    response.EnsureSuccessStatusCode();
                    using (var input = await response.Content.ReadAsStreamAsync())
                    {
                        // Without a Content-Length header the length is 0, so the percent stays at
                        // 0 until the download ends.
                        await CopyAsync(input, response.Content.Headers.ContentLength ?? 0, cancelToken);
                    }
                }
            }
            else
            {
                using (var input = File.OpenRead(InputPath))
                {
                    await CopyAsync(input, input.Length, cancelToken);
                }
            }
            // Also reached after the resource branch, which sets no intermediate values.
            Progress.ProgressPercent = 100;
        }

        private async Task CopyAsync(Stream input, long length, CancellationToken cancelToken)
        {
            try
            {
                // The using sits inside the try so the file is closed before the catch deletes it.
                using (var output = File.Create(OutputPath))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancelToken)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, cancelToken);
                        done += read;
                        // Whole percents only, so that the console prints a line a percent at most.
                        var percent = length > 0 ? Math.Floor(100.0 * done / length) : 0;
                        // Setting only on change limits updates to about one per whole percent.
                        // With a length of 200000, the buffers leave it at 40, then 81, then 100.
                        if (percent != Progress.ProgressPercent)
                            Progress.ProgressPercent = percent;
                    }
                }
            }
            catch (Exception)
            {
                // A failed step is not undone, so a partial download is removed here.
                File.Delete(OutputPath);
                throw;
            }
        }

        public Task UndoAsync()
        {
            // File.Delete does not throw when the file is already gone, such as after CopyAsync
            // removed a partial one.
            File.Delete(OutputPath);
            return Task.CompletedTask;
        }
    }
}
