using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace CommunityInstaller
{
    public class FileSystem
    {
        private readonly ILog _log;

        public FileSystem(ILogManager logManager)
        {
            _log = logManager.GetLog<FileSystem>();
        }

        /// <summary>
        /// Deletes a file, or a folder with all it holds, trying again every retryDelay while
        /// something holds it, until timeout; then the last failure is thrown.
        /// </summary>
        public async Task Delete(string path, TimeSpan retryDelay, TimeSpan timeout)
        {
            var elapsed = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                    else
                        File.Delete(path);
                    return;
                }
                catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && elapsed.Elapsed < timeout)
                {
                    _log.LogOut($"Failed to delete {path}, trying again: {e.Message}");
                    await Task.Delay(retryDelay);
                }
            }
        }
    }
}
