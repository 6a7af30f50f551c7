/*
 * Opens the 7z package on a pool thread and reads only the root manifest.json into ManifestJson.
 * It then parses that text into Manifest on the calling context and shows its display version in
 * the progress. Parsing with the unattended flag builds the actions, so an unknown action type
 * fails this step.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityInstaller.Analytics;
using SharpCompress.Archives.SevenZip;

namespace CommunityInstaller
{
    /// <summary>
    /// Reads manifest.json from the root of the 7z package.
    /// </summary>
    class ExtractManifestStep : IStep
    {
        private readonly ILogManager _logManager;
        private readonly WizardProgress _progress;
        private readonly InstallerSettings _settings;

        public ILog Log { get; set; }
        public string Description => "Reading manifest";
        public bool IsOptional => false;
        public bool Enabled { get => true; set { } }
        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }
        public IAnalytics Analytics { get; set; }
        public WindowsOSVersionPredicate OSCondition => null;
        public string PackagePath { get; set; }
        public Manifest Manifest { get; private set; }
        public string ManifestJson { get; private set; }

        public ExtractManifestStep(ILogManager logManager, WizardProgress progress, InstallerSettings settings)
        {
            _logManager = logManager;
            _progress = progress;
            _settings = settings;
        }

        public async Task DoAsync(CancellationToken cancelToken)
        {
            _progress.MainText = "Reading manifest...";
            // The token only stops the work if it is cancelled before Task.Run starts it; the
            // reading itself is not interrupted.
            await Task.Run(() =>
            {
                using (var package = SevenZipArchive.Open(PackagePath))
                {
                    // The key must match exactly, so a manifest.json in a subfolder or with other
                    // casing is not found.
                    var entry = package.Entries.FirstOrDefault(e => e.Key == "manifest.json")
                                ?? throw new InvalidDataException("The package holds no manifest.json");
                    using (var reader = new StreamReader(entry.OpenEntryStream()))
                    {
                        ManifestJson = reader.ReadToEnd();
                    }
                }
            }, cancelToken);
            // Manifest.Parse throws on unknown prerequisite or action types, so a bad manifest
            // fails here rather than later.
            Manifest = Manifest.Parse(ManifestJson, _logManager, _settings.UISettings.Unattended);
            _progress.Version = Manifest.DisplayVersion;
        }

        /// <summary>
        /// Nothing was written to disk, so there is nothing to undo.
        /// </summary>
        public Task UndoAsync() => Task.CompletedTask;
    }
}
