/*
 * Removes an existing installation, or prepares it for an update when a new manifest is given.
 * ProcessAsync runs the existing manifest's before-update or before-uninstall actions, then undoes
 * the installed component actions in reverse order, unregisters the product, cancels any
 * background download and, unless the new manifest is a patch, deletes the installation folder.
 * Progress and the final message go through the callback, so Initialize must be called before
 * ProcessAsync; OnOptionsSelected does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityInstaller.Analytics;

namespace CommunityInstaller
{
    class UninstallWorkflow : IWizardStateMachine
    {
        private readonly ILogManager _logManager;
        private readonly IAnalytics _analytics;
        private readonly ExistingInstallation _existingInstallation;
        private readonly Manifest _existingManifest;
        private readonly Manifest _newManifest;
        private readonly ILog _log;
        private readonly FileSystem _fileSystem;
        private IWizardVisualStateCallback _callback;

        public string Title => $"Uninstalling Docker Desktop {new Stubs.Version()}";

        /// <summary>
        /// Shared with every component action in ProcessAsync through its Info property, so all
        /// undo steps see the same object.
        /// </summary>
        public readonly UninstallInfo Info = new UninstallInfo();

        public UninstallWorkflow(ILogManager logManager, IAnalytics analytics, ExistingInstallation existingInstallation, Manifest existingManifest, Manifest newManifest)
        {
            _logManager = logManager;
            _analytics = analytics;
            _existingInstallation = existingInstallation;
            _existingManifest = existingManifest;
            _newManifest = newManifest;
            // This logger is for the workflow itself; each action later gets its own logger named
            // after its type.
            _log = logManager.GetLogger("UninstallWorkflow");
            _fileSystem = new FileSystem(logManager);
        }

        public void Initialize(IWizardVisualStateCallback callback)
        {
            _callback = callback;
        }

        public void OnOptionsSelected()
        {
        }

        /// <summary>
        /// Returns 0 on every path that completes. A failing before-update or before-uninstall
        /// action is rethrown and ends the run before any component is removed, while failures from
        /// component undo, unregistering and cancelling the download are logged and skipped.
        /// </summary>
        public async Task<int> ProcessAsync(CancellationToken cancelToken)
        {
            // With no installation there is nothing to remove and the callback is not touched, so
            // this path works even without Initialize.
            if (_existingInstallation == null)
            {
                return 0;
            }

            // A non-null new manifest marks this run as the first half of an update, and the
            // version shown then comes from the new manifest.
            var isUpdate = _newManifest != null;
            var displayVersion = isUpdate ? _newManifest.DisplayVersion : _existingManifest.DisplayVersion;
            var mainText = isUpdate ? "Preparing for update..." : "Uninstalling...";
            var progress = new WizardProgress
            {
                Version = displayVersion,
                MainText = mainText,
            };
            _callback.SetProgressState(progress);
            
            // The total starts at the component count and grows by the chosen before-list, so one
            // percentage covers both phases. Example: 3 before actions and 5 components give 8
            // steps, so each completed step adds 12.5%.
            var totalSteps = _existingManifest.Actions.Count;
            var doneSteps = 0;
            if (isUpdate)
            {
                _log.LogOut("Running before update actions");
                totalSteps += _existingManifest.BeforeUpdateActions.Count;
                foreach (var action in _existingManifest.BeforeUpdateActions)
                {
                    progress.SubText = action.Description;
                    // Before actions get the base path, analytics and a type-named logger, but not
                    // Info, and they receive the cancellation token.
                    action.BasePath = _existingInstallation.BasePath;
                    action.Analytics = _analytics;
                    action.Log = _logManager.GetLogger("UninstallWorkflow-" + action.GetType().Name);
                    try
                    {
                        _log.LogOut($"Proceeding with {action.GetType()}");
                        await action.DoAsync(cancelToken);
                    }
                    catch (Exception e)
                    {
                        _log.LogError($"Action {action.GetType()} failed", e);
                        throw;
                    }
                    progress.ProgressPercent = ((double) ++doneSteps) / totalSteps * 100;
                }
            }
            else
            {
                _log.LogOut("Running before uninstall actions");
                totalSteps += _existingManifest.BeforeUninstallActions.Count;
                foreach (var action in _existingManifest.BeforeUninstallActions)
                {
                    progress.SubText = action.Description;
                    action.BasePath = _existingInstallation.BasePath;
                    action.Analytics = _analytics;
                    action.Log = _logManager.GetLogger("UninstallWorkflow-" + action.GetType().Name);
                    try
                    {
                        _log.LogOut($"Proceeding with {action.GetType()}");
                        await action.DoAsync(cancelToken);
                    }
                    catch (Exception e)
                    {
                        _log.LogError($"Action {action.GetType()} failed", e);
                        throw;
                    }
                    progress.ProgressPercent = ((double) ++doneSteps) / totalSteps * 100;
                }
            }
            _log.LogOut("Proceeding with installed components");
            // Components are undone from last to first, the reverse of their order in the
            // manifest.
            for (var ix = _existingManifest.Actions.Count - 1; ix >= 0; ix--)
            {
                try
                {
                    _existingManifest.Actions[ix].BasePath = _existingInstallation.BasePath;
                    _existingManifest.Actions[ix].Info = Info;
                    _existingManifest.Actions[ix].Analytics = _analytics;
                    _existingManifest.Actions[ix].Log = _logManager.GetLogger("UninstallWorkflow-" + _existingManifest.Actions[ix].GetType().Name);
                    progress.SubText = "Removing component: " + _existingManifest.Actions[ix].Description;
                    _log.LogOut($"Proceeding with {_existingManifest.Actions[ix].GetType()}");
                    // UndoAsync takes no token, so cancellation is not observed anywhere in this
                    // loop.
                    await _existingManifest.Actions[ix].UndoAsync();
                }
                catch (Exception e)
                {
                    // Catching the error lets the remaining components still be removed, and the
                    // failed step still counts towards progress below.
                    _log.LogError($"Action {_existingManifest.Actions[ix].GetType()} failed", e);
                }
                progress.ProgressPercent = ((double) ++doneSteps) / totalSteps * 100;
            }

            progress.SubText = "Unregistering product";
            try
            {
                _log.LogOut("Unregistering product");
                RegisterProductStep.Unregister(_existingManifest);
            }
            catch (Exception e)
            {
                _log.LogError("Failed to unregister", e);
            }
            try
            {
                _log.LogOut("Cancel pending background download");
                new BackgroundTransfer(_logManager, _analytics).CancelCurrentJob();
            }
            catch (Exception e)
            {
                _log.LogError("Failed to cancel pending background download", e);
            }

            // A patch update leaves the existing files in place; with no new manifest (a plain
            // uninstall) this is false, so files are deleted.
            var isPatchUpdate = _newManifest?.IsPatch == true;
            if (!isPatchUpdate)
            {
                progress.SubText = "Deleting files";
                // Errors from deletion are not caught here and propagate to the caller after the
                // product has already been unregistered.
                await _fileSystem.Delete(_existingInstallation.BasePath, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(60));
            }
            
            _log.LogOut("Uninstalled finished");

            _callback.SetSuccessMessage("", "Uninstalled successfully");

            return 0;
        }
    }
}
