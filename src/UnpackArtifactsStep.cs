/*
 * Extracts a 7z package into BasePath, creating directories as needed and reporting progress per
 * archive entry through the shared WizardProgress. DoAsync rejects entries whose path resolves
 * outside the destination, and on cancellation deletes the whole destination before throwing;
 * UndoAsync performs the same deletion on its own. PackagePath and BasePath must be set before
 * DoAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityInstaller.Analytics;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;

namespace CommunityInstaller
{
    class UnpackArtifactsStep : IStep
    {
        private readonly FileSystem _fileSystem;
        private readonly bool _isPatch;

        public ILog Log { get; set; }
        public string Description { get; }
        public bool IsOptional { get; }
        /// <summary>
        /// Always reports enabled; assignments are ignored.
        /// </summary>
        public bool Enabled { get => true; set { } }
        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }
        public IAnalytics Analytics { get; set; }
        public WizardProgress Progress { get; set; }

        private readonly Stack<string> _extractedEntries = new Stack<string>();

        public UnpackArtifactsStep(ILogManager logManager, WizardProgress progress, bool isPatch)
        {
            Progress = progress;
            _fileSystem = new FileSystem(logManager);
            _isPatch = isPatch;
        }
        
        public string PackagePath { get; set; }
        
        public async Task DoAsync(CancellationToken token)
        {
            using (var package = SevenZipArchive.Open(PackagePath))
            {
                var dest = BasePath;
                Directory.CreateDirectory(dest);
                // The trailing separator makes the prefix test in GetEntryPath exact: for the root
                // C:\App\, a path under C:\App2 does not match.
                var destRoot = Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                Progress.MainText = "Unpacking files...";
                Progress.SubText = "Unpacking files";
                Progress.ProgressPercent = 0;
                var reader = package.ExtractAllEntries();
                var ix = 0;
                while (reader.MoveToNextEntry())
                {
                    var entry = reader.Entry;
                    // Cancellation is checked once per entry. The undo removes everything under
                    // BasePath, not just the entries written so far, before the cancellation
                    // exception is thrown.
                    if (token.IsCancellationRequested)
                    {
                        await UndoAsync();
                        token.ThrowIfCancellationRequested();
                    }

                    var destFile = GetEntryPath(destRoot, entry.Key);
                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(destFile);
                    }
                    else
                    {
                        // For patches only the progress text drops the key's last extension; the
                        // file is still written under the full key.
                        var actualKey = _isPatch ? Path.ChangeExtension(entry.Key, null) : entry.Key;
                        Progress.SubText = $"Unpacking file: {actualKey}";
                        var outputDir = Path.GetDirectoryName(destFile);
                        Directory.CreateDirectory(outputDir);
                        using (var fs = File.Create(destFile))
                        {
                            // The synchronous copy runs on a pool thread so the awaiting caller is
                            // not blocked while the entry is written.
                            await Task.Run(() => reader.WriteEntryTo(fs));
                        }
                    }
                    _extractedEntries.Push(entry.Key);

                    // Directory entries count too. Example: the 3rd of 12 entries sets 25%.
                    Progress.ProgressPercent = 1.0 * (++ix) / package.Entries.Count * 100;
                }
            }
        }

        private static string GetEntryPath(string destRoot, string key)
        {
            // Forward slashes become backslashes and GetFullPath resolves any '..', so a key like
            // ../x lands above the root and fails the prefix test. The comparison ignores case.
            var fullPath = Path.GetFullPath(Path.Combine(destRoot, key.Replace('/', '\\')));
            if (!(fullPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Archive entry '{key}' is outside of the destination directory");
            }
            return fullPath;
        }

        public async Task UndoAsync()
        {
            Progress.MainText = "Removing files...";
            Progress.SubText = "Removing files";
            await _fileSystem.Delete(BasePath, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(60));
        }

        public WindowsOSVersionPredicate OSCondition { get; }
    }
}
