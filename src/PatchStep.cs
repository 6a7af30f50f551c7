/*
 * Copies or deletes files under BasePath following the patch entries. Before each change, Keep
 * saves the current file into a private temp folder and pushes the target onto a stack. UndoAsync
 * pops the stack, so changes are reverted in reverse order. Any failure inside DoAsync undoes at
 * once: a cancellation is rethrown as is, and any other error is wrapped in
 * DeltaUpdateFailedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityInstaller.Analytics;

namespace CommunityInstaller
{
    /// <summary>
    /// A patch could not be applied; what it had changed is put back.
    /// </summary>
    public class DeltaUpdateFailedException : Exception
    {
        public DeltaUpdateFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Applies an unpacked patch onto BasePath: "path.new" is copied over "path", "path.deleted"
    /// removes "path". What it replaces is kept, so that UndoAsync puts it back.
    /// </summary>
    class PatchStep : IStep
    {
        private readonly string _unpackedPatchPath;
        /// <summary>
        /// Each instance gets its own random folder, created only when an existing file needs
        /// saving.
        /// </summary>
        private readonly string _keptFilesPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Each changed file with its kept copy, null when the patch added it.
        /// </summary>
        private readonly Stack<(string target, string kept)> _changes = new Stack<(string, string)>();

        public ILog Log { get; set; }
        public string Description => "Patching files";
        public bool IsOptional => false;
        public bool Enabled { get => true; set { } }
        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }
        public IAnalytics Analytics { get; set; }
        public WindowsOSVersionPredicate OSCondition => null;
        public WizardProgress Progress { get; }

        public PatchStep(WizardProgress progress, string unpackedPatchPath)
        {
            Progress = progress;
            // Making the path full keeps it consistent with the full paths that Directory.GetFiles
            // returns, which the manifest comparison and the Substring rely on.
            _unpackedPatchPath = Path.GetFullPath(unpackedPatchPath);
        }

        public async Task DoAsync(CancellationToken cancelToken)
        {
            Progress.MainText = "Patching files...";
            Progress.ProgressPercent = 0;
            var manifestPath = Path.Combine(_unpackedPatchPath, "manifest.json");
            // Only the root manifest.json is skipped. Any other entry without .new or .deleted
            // aborts the patch.
            var entries = Directory.GetFiles(_unpackedPatchPath, "*", SearchOption.AllDirectories).Where(f => f != manifestPath).ToList();
            try
            {
                for (var ix = 0; ix < entries.Count; ix++)
                {
                    cancelToken.ThrowIfCancellationRequested();
                    // Drops the folder and its separator: with C:\p as the folder,
                    // C:\p\bin\app.dll.new becomes bin\app.dll.new.
                    var relativePath = entries[ix].Substring(_unpackedPatchPath.Length + 1);
                    // Removing the last extension maps bin\app.dll.new to BasePath\bin\app.dll.
                    var target = Path.Combine(BasePath, Path.ChangeExtension(relativePath, null));
                    Progress.SubText = "Patching file: " + Path.ChangeExtension(relativePath, null);
                    switch (Path.GetExtension(relativePath))
                    {
                        case ".new":
                            Keep(target);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            File.Copy(entries[ix], target, true);
                            break;
                        case ".deleted":
                            Keep(target);
                            File.Delete(target);
                            break;
                        default:
                            throw new InvalidDataException($"Patch entry '{relativePath}' is neither .new nor .deleted");
                    }
                    // With 4 entries the percent goes 25, 50, 75, 100. With none, it stays at 0.
                    Progress.ProgressPercent = 100.0 * (ix + 1) / entries.Count;
                }
            }
            catch (OperationCanceledException)
            {
                // Undoing here empties the stack, so a later UndoAsync from the caller does
                // nothing more.
                await UndoAsync();
                throw;
            }
            catch (Exception e)
            {
                // Any changes already applied are reverted before the wrapped error leaves the
                // step.
                await UndoAsync();
                throw new DeltaUpdateFailedException("Patching failed: " + e.Message, e);
            }
        }

        private void Keep(string target)
        {
            string kept = null;
            if (File.Exists(target))
            {
                Directory.CreateDirectory(_keptFilesPath);
                // Copies are named by the stack depth (0, 1, 2…), so each name is unique within
                // the folder.
                kept = Path.Combine(_keptFilesPath, _changes.Count.ToString());
                File.Copy(target, kept);
            }
            _changes.Push((target, kept));
        }

        public Task UndoAsync()
        {
            // A target recorded without a copy was added by the patch, so it is deleted. A
            // .deleted entry for a file that never existed also records no copy, and deleting the
            // missing file does nothing.
            while (_changes.Count > 0)
            {
                var (target, kept) = _changes.Pop();
                if (kept == null)
                    File.Delete(target);
                else
                    File.Copy(kept, target, true);
            }
            return Task.CompletedTask;
        }
    }
}
