/*
 * Runs the install wizard. It picks a handler from the package string and downloads the package to
 * a temp file. It then either hands the file to msiexec, runs a downloaded .exe with generated
 * flags, or deploys a package through steps driven by its manifest. Each step that completes is
 * pushed on a stack, and any exception unwinds that stack in reverse through Rollback before a
 * failure or cancel message is shown. Initialize must supply the visual callback before
 * ProcessAsync runs, and OnOptionsSelected releases the wait for the user's optional-feature
 * choices, which StepPromptOption writes back into the steps' Enabled flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityInstaller.Analytics;
using CommunityInstaller.Stubs;

namespace CommunityInstaller
{
    internal class InstallWorkflow : IWizardStateMachine
    {
        /// <summary>
        /// Package source as given, either a "res:" reference or a name whose last four characters
        /// choose the handler; the patch fallback compares it with the fallback URL so a fallback
        /// run never retries itself.
        /// </summary>
        private readonly string _package;
        private readonly ILogManager _logManager;
        private readonly IAnalytics _analytics;
        /// <summary>
        /// Null when nothing is installed; it drives the Enterprise block, the patch source check,
        /// the up-to-date check and whether an uninstall runs first.
        /// </summary>
        private readonly ExistingInstallation _existingEnv;
        private readonly InstallerSettings _installerSettings;
        private readonly Manifest _existingManifest;
        /// <summary>
        /// Steps are pushed only after their DoAsync succeeds, so Rollback undoes completed steps
        /// in reverse order and never undoes the step that threw.
        /// </summary>
        private readonly Stack<IStep> _doneSteps = new Stack<IStep>();
        private readonly ILog _log;
        private IWizardVisualStateCallback _callback;
        private WizardProgress _progress;
        /// <summary>
        /// Completed once by OnOptionsSelected; the optional-feature prompt awaits it. TrySetResult
        /// makes repeated selections harmless.
        /// </summary>
        private readonly TaskCompletionSource<bool> _optionsSelectedPromise = new TaskCompletionSource<bool>();
        /// <summary>
        /// These values are returned by ProcessAsync, and in unattended or auto-close mode they
        /// also become the process exit code.
        /// </summary>
        private const int InstallationSucceeded = 0;
        private const int InstallationFailed = 1;
        private const int InstallationCancelled = 2;
        private const int InstallationUpToDate = 3;
        private const int EnterpriseAlreadyInstalled = 4;
        /// <summary>
        /// A configured override wins; otherwise the default folder under Program Files is built by
        /// expanding the environment variable.
        /// </summary>
        public static string InstallPath(InstallerSettings settings) => settings.GlobalOverrides.InstallPath ?? Environment.ExpandEnvironmentVariables(@"%PROGRAMFILES%\Docker\Docker");

        public string Title => "Installing Docker Desktop " + new Stubs.Version();

        public InstallWorkflow(string package, ILogManager logManager, IAnalytics analytics,
            ExistingInstallation existingEnv, InstallerSettings installerSettings,
            Manifest existingManifest)
        {
            _package = package;
            _logManager = logManager;
            _log = _logManager.GetLogger(nameof(InstallWorkflow));
            _analytics = analytics;
            _existingEnv = existingEnv;
            _installerSettings = installerSettings;
            _existingManifest = existingManifest;
        }

        /// <summary>
        /// Must be called before ProcessAsync, which calls the callback from its first check onward
        /// without testing it for null.
        /// </summary>
        public void Initialize(IWizardVisualStateCallback callback)
        {
            _callback = callback;
        }

        /// <summary>
        /// Releases DoHandleD4WPackageAsync from its wait on the prompted options; the chosen
        /// values are already in the steps through StepPromptOption.
        /// </summary>
        public void OnOptionsSelected()
        {
            _optionsSelectedPromise.TrySetResult(true);
        }
        /// <summary>
        /// In unattended or auto-close mode the process exits with the result code here, so the
        /// caller never receives the return value.
        /// </summary>
        public async Task<int> ProcessAsync(CancellationToken cancelToken)
        {
            var code = await DoProcessAsync(cancelToken);
            if (_installerSettings.UISettings.Unattended || _installerSettings.UISettings.AutoCloseAndStartDocker)
            {
                Environment.Exit(code);
            }
            return code;
        }

        private async Task<int> DoProcessAsync(CancellationToken cancelToken)
        {
            Exception error = null;
            var errorCode = InstallationSucceeded;
            _progress = new WizardProgress();
            // An Enterprise MSI install stops the run before any step has started, so nothing
            // needs rolling back.
            if (_existingEnv?.IsMsi == true)
            {
                _log.LogOut("MSI installation detected");
                _callback.SetFailureMessage(_progress.Version,
                    "You need to uninstall Docker Desktop Enterprise in order to install Docker Desktop Community",
                    "");
                return EnterpriseAlreadyInstalled;
            }
            
            // Only a D4W package sets this from its handler; the other handlers return normally,
            // leaving it at InstallationSucceeded.
            var result = InstallationSucceeded;

            _log.LogOut($"Using package: {_package}");

            try
            {
                var packageKind = PackageKind.D4WPackage;
                // A random temp name that is unique per run; a non-"res:" package also gets its
                // own extension appended, which keeps the .msi or .exe suffix that msiexec or
                // Process.Start rely on.
                var localPackagePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                
                // Figure out package kind
                if (!_package.StartsWith("res:"))
                {
                    // Takes the last four characters, so "setup.exe" gives ".exe" and "setup.MSI"
                    // gives ".MSI", which still matches case-insensitively; any other ending keeps
                    // D4WPackage.
                    var ext = _package.Substring(_package.Length - 4);
                    localPackagePath += ext;
                    if (String.Equals(".msi", ext, StringComparison.OrdinalIgnoreCase))
                    {
                        packageKind = PackageKind.LegacyMsi;
                    }
                    if (String.Equals(".exe", ext, StringComparison.OrdinalIgnoreCase))
                    {
                        packageKind = PackageKind.PrePackagedExe;
                    }
                }
                
                // Download
                var download = new DownloadStep(_progress)
                {
                    BasePath = InstallPath(_installerSettings),
                    InputPath = _package,
                    OutputPath = localPackagePath,
                    Analytics = _analytics,
                    Log = _logManager.GetLogger(nameof(InstallWorkflow) + "-" + nameof(DownloadStep))
                };
                // Points the wizard at the download's own progress object before it starts, so the
                // bar tracks the transfer.
                _callback.SetProgressState(download.Progress);
                
                try
                {
                    _log.LogOut("Downloading");
                    await download.DoAsync(cancelToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown unwrapped so the outer handler still matches
                    // OperationCanceledException and reports a cancel rather than a failure.
                    throw;
                }
                catch (Exception e)
                {
                    // Wraps the error so the failure message names the download stage.
                    throw new Exception("Download failed: " + e.Message, e);
                }

                _doneSteps.Push(download);
                // A cancel requested during the download ends here, after the download is on the
                // stack, so Rollback still undoes it.
                cancelToken.ThrowIfCancellationRequested();
                
                // Only the D4W handler returns a code; the MSI and .exe handlers signal failure by
                // throwing.
                if (packageKind == PackageKind.D4WPackage)
                {
                    result = await HandleD4WPackageAsync(cancelToken, localPackagePath);
                }
                else if (packageKind == PackageKind.LegacyMsi)
                {
                    await HandleLegacyMsiAsync(localPackagePath);
                }
                else if (packageKind == PackageKind.PrePackagedExe)
                {
                    await HandlePrePackagedExeAsync(localPackagePath);
                }
        
                // Reached only when the handler returned normally; a failure to delete the temp
                // package is logged and does not change the result.
                try
                {
                    File.Delete(localPackagePath);
                }
                catch (Exception e)
                {
                    _log.LogOut("Failed to delete package: " + e.Message);
                }
            }
            catch (OperationCanceledException e)
            {
                error = e;
                errorCode = InstallationCancelled;
            }
            catch (Exception e)
            {
                error = e;
                errorCode = InstallationFailed;
            }

            // A code returned by the D4W path, such as up-to-date or a failed prerequisite, takes
            // the default branch, so it gets no rollback and no message from here.
            switch (errorCode)
            {
                case InstallationCancelled:
                    // Rollback runs before the message, so the wizard shows the result after every
                    // completed step has been undone.
                    await Rollback();
                    _callback.SetFailureMessage(_progress.Version, "Installation canceled", "");
                    return InstallationCancelled;
                case InstallationFailed:
                    _log.LogError("Installation failed", error);
                    await Rollback();
                    // The failure detail carries the wrapped message, which names the stage,
                    // followed by the stack trace.
                    _callback.SetFailureMessage(_progress.Version, "Installation failed", error.Message+"\n"+error.StackTrace);
                    return InstallationFailed;
                default:
                    return result;
            }
        }
        
        /// <summary>
        /// Hides the wizard and runs an elevated msiexec install of the downloaded MSI on a pool
        /// thread, blocking that thread until msiexec exits. When the exit code is accepted, the
        /// wizard closes without a confirmation.
        /// </summary>
        private async Task HandleLegacyMsiAsync(string localPackagePath)
        {
            // The wizard is hidden while msiexec runs with elevation via the "runas" verb.
            _callback.Hide();
            await Task.Run(() =>
            {
                // UseShellExecute is required for the "runas" verb, which triggers the elevation
                // prompt; for the same reason, no output can be redirected here.
                using var installer = Process.Start(new ProcessStartInfo
                {
                    FileName = @"msiexec",
                    Arguments = @"/i """ + localPackagePath + @""" LAUNCH_APPLICATION_ON=""1""",
                    Verb = "runas",
                    UseShellExecute = true,
                });
                installer.WaitForExit();
                // 3010: installed, a restart is needed to finish.
                if (installer.ExitCode != 0 && installer.ExitCode != 3010)
                {
                    throw new Exception($"msiexec exit code {installer.ExitCode}");
                }
            });
            // don't go back to the wizard since it worked
            _callback.CloseWithoutConfirm();
        }
        
        /// <summary>
        /// Runs the downloaded .exe without elevation, passing it settings derived from this run,
        /// and streams its output into the log. Any nonzero exit code throws, and success closes
        /// the wizard.
        /// </summary>
        private async Task HandlePrePackagedExeAsync(string localPackagePath)
        {
            _callback.Hide();
            await Task.Run(() =>
            {
                var generator = new InstallerSettingsGenerator();
                // The current settings are turned into updater settings and then into command-line
                // flags for the child installer.
                var installerSettings = generator.GenerateDownloadedUpdaterSettings(_installerSettings, _logManager);
                var startInfo = new ProcessStartInfo()
                {
                    FileName = localPackagePath,
                    Arguments = installerSettings.ToFlags(),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                _log.LogOut("Executing: " + startInfo.FileName + " " + startInfo.Arguments);
                using var installer = Process.Start(startInfo);
                // Each line of standard output is logged as output and each line of standard error
                // as an error; null marks the end of a stream and is skipped.
                installer.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                        _log.LogOut(e.Data);
                };
                installer.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                        _log.LogError(e.Data);
                };
                // Asynchronous reading must start after the handlers are attached and before
                // WaitForExit, or the child could stall once a pipe buffer fills.
                installer.BeginOutputReadLine();
                installer.BeginErrorReadLine();
                installer.WaitForExit();
                if (installer.ExitCode != 0)
                {
                    throw new Exception($"exit code {installer.ExitCode}");
                }
            });
            // don't go back to the wizard since it worked
            _callback.CloseWithoutConfirm();
        }

        /// <summary>
        /// Pops and undoes every recorded step, last done first, so undo runs in the reverse order
        /// of installation. A failing undo is reported to analytics and logged, and the remaining
        /// steps are still undone.
        /// </summary>
        private async Task Rollback()
        {
            if (_progress != null)
            {
                _progress.IsIndeterminate = true;
                _progress.MainText = "Rollbacking...";
            }

            while (_doneSteps.Count > 0)
            {
                var step = _doneSteps.Pop();
                _log.LogOut("Rollbacking component " + step.GetType());
                _progress.SubText = "Rollbacking component: " + step.Description;
                try
                {
                    await step.UndoAsync();
                }
                catch (Exception e)
                {
                    _analytics.TrackEventFailToInstall(new Exception("Undo action failed: " + e.Message, e));
                    _log.LogError("Undo action failed", e);
                }
            }
        }

        /// <summary>
        /// Runs an UninstallWorkflow on the same callback with both the existing and new manifests.
        /// Its return code is not read; only its Info is handed on to the install actions.
        /// </summary>
        private async Task<UninstallInfo> PerformUninstall(CancellationToken cancelToken, Manifest newManifest)
        {
            _log.LogOut("Uninstalling previous version in update mode");
            var uninstall = new UninstallWorkflow(_logManager, _analytics, _existingEnv, _existingManifest, newManifest);
            uninstall.Initialize(_callback);
            await uninstall.ProcessAsync(cancelToken);
            return uninstall.Info;
        }

        /// <summary>
        /// Records install analytics around the package handler: its failure or cancellation.
        /// </summary>
        private async Task<int> HandleD4WPackageAsync(CancellationToken cancelToken, string localPackagePath)
        {
            // Exceptions are reported to analytics and rethrown unchanged, so DoProcessAsync still
            // sees the same type and rolls back.
            _analytics.TrackEventInstallStarted(_installerSettings.InstallSettings.Package, _installerSettings.InstallSettings.FallbackUrl);
            try
            {
                return await DoHandleD4WPackageAsync(cancelToken, localPackagePath);
            }
            catch (OperationCanceledException)
            {
                _analytics.TrackActionCancelInstall();
                throw;
            }
            catch (Exception e)
            {
                _analytics.TrackEventFailToInstall(new Exception("Installation failed: " + e.Message, e));
                throw;
            }
        }

        /// <summary>
        /// Extracts the manifest and checks the patch source and prerequisites, then the version,
        /// before uninstalling the previous version. It then prompts for optional features, unpacks
        /// the package, patches it if needed, deploys the actions and registers the product. A
        /// return here reports a result without rollback, while a throw leads to rollback in
        /// DoProcessAsync.
        /// </summary>
        private async Task<int> DoHandleD4WPackageAsync(CancellationToken cancelToken, string localPackagePath)
        {
            // Manifest
            var manifestStep = new ExtractManifestStep(_logManager, _progress, _installerSettings)
            {
                BasePath = InstallPath(_installerSettings),
                Analytics = _analytics,
                PackagePath = localPackagePath,
                Log = _logManager.GetLogger(nameof(InstallWorkflow) + "-" + nameof(ExtractManifestStep))
            };
            try
            {
                _log.LogOut("Extracting manifest");
                await manifestStep.DoAsync(cancelToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new Exception("Manifest extraction failed: " + e.Message, e);
            }

            var manifest = manifestStep.Manifest;
            _log.LogOut("Manifest found: version=" + manifest.Version + ", displayVersion=" + manifest.DisplayVersion +
                        ", channelUrl=" + manifest.ChannelUrl);

            // Prerequisites
            _log.LogOut("Checking prerequisites");

            // A patch applies only on top of one exact version: when checks are enabled, the
            // installed version must equal FromVersion. With no existing install, the comparison
            // is against null.
            if (manifest.IsPatch)
            {
                _log.LogOut("Patch installer");
                if (!_installerSettings.GlobalOverrides.DisableVersionCheck)
                {
                    if (manifest.FromVersion != _existingEnv?.Version)
                    {
                        throw new Exception("Mismatch patch version: this updater only upgrades from " +
                                            manifest.FromVersion + " to " + manifest.Version);
                    }
                }
            }

            // Stops at the first unmet prerequisite. Because it returns instead of throwing,
            // DoProcessAsync does not roll back, and the manifest step is not pushed yet.
            foreach (var preRequisite in manifest.PreRequisites)
            {
                if (!preRequisite.IsFullFilled)
                {
                    _analytics.TrackEventCheckForUpdateInfo("Prerequisite failed: " + preRequisite.ErrorMessage);
                    _log.LogError("Prerequisite failed: " + preRequisite.ErrorMessage);
                    _callback.SetFailureMessage(_progress.Version,
                        "Installation failed: one prerequisite is not fullfilled",
                        preRequisite.ErrorMessage);
                    return InstallationFailed;
                }
            }

            // Pushed only after the prerequisites pass, so an early return above leaves only the
            // download on the stack.
            _doneSteps.Push(manifestStep);
            cancelToken.ThrowIfCancellationRequested();
            
            // Check if we're even upgrading at all
            if (!_installerSettings.GlobalOverrides.DisableVersionCheck && manifest.Version != "1" && _existingEnv != null && !IsVersionSuperior(_existingEnv.Version, manifest.Version))
            {
                _analytics.TrackEventCheckForUpdateInfo("Existing installation is up to date");
                _log.LogError("Existing installation is up to date");
                _callback.SetSuccessMessage(_progress.Version, "Existing installation is up to date");
                // Up-to-date is reported as a success and returned, not thrown, so the completed
                // steps are not rolled back.
                return InstallationUpToDate;
            }

            // Uninstall previous version
            var uninstallInfo = await UninstallAsync(_existingEnv, manifest, cancelToken);

            // An older MSI-based install found after the uninstall is handled separately: the user
            // must confirm, and a refusal is treated as a cancel.
            var uninstaller = new LegacyUninstaller();
            if (uninstaller.IsLegacyPackagedInstalled)
            {
                _log.LogOut("Msi based installation found, prompting user");
                // Prompt user to confirm overwrite
                if (!_callback.AskForConfirmation(
                    $"Do you want to replace your current version of Docker Desktop with this new one {manifest.DisplayVersion} ({manifest.Version})?",
                    "Are you sure?"))
                {
                    _analytics.TrackActionCancelInstall();
                    _log.LogOut("User canceled update");
                    throw new OperationCanceledException();
                }

                _log.LogOut("Uninstalling msi based installation, with special flag");
                uninstaller.Uninstall();
                // If the MSI product is still present after removal, the run ends as a cancel
                // rather than a failure.
                if (uninstaller.IsLegacyPackagedInstalled)
                {
                    _log.LogError("MSI Uninstall failed");
                    throw new OperationCanceledException();
                }
            }

            // Ask the user to confirm the installation of optional features
            if (File.Exists(Paths.SettingsJson))
            {
                // An existing settings file disables every settings-update action. Since the
                // install loop runs optional actions only when they are enabled, the optional ones
                // among them are skipped.
                foreach (var settingSaveAction in manifest.Actions.OfType<SettingsUpdateAction>())
                {
                    settingSaveAction.Enabled = false;
                }
            }

            // No prompt is shown in unattended mode or when settings already exist, so optional
            // actions keep their default Enabled value.
            if (!_installerSettings.UISettings.Unattended && !File.Exists(Paths.SettingsJson))
            {
                var options = manifest.Actions
                    .Where(a => a.IsOptional)
                    .Select(s => new StepPromptOption(s) as PromptOption)
                    .ToList();
                cancelToken.ThrowIfCancellationRequested();
                if (options.Count > 0)
                {
                    _log.LogOut("Prompting for optional features");
                    _callback.SetPromptOptions(options);
                    // Blocks until OnOptionsSelected is called; the cancel token is checked again
                    // only after this wait.
                    await _optionsSelectedPromise.Task;
                }
            }

            // Unpack
            cancelToken.ThrowIfCancellationRequested();
            var unpackTempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // A patch is unpacked into a fresh temp folder that PatchStep then reads from, while a
            // full package is unpacked straight into the install path.
            var basePath = manifest.IsPatch ? unpackTempPath : InstallPath(_installerSettings);
            var unpackStep = new UnpackArtifactsStep(_logManager, _progress, manifest.IsPatch)
            {
                Analytics = _analytics,
                BasePath = basePath,
                PackagePath = localPackagePath,
                Log = _logManager.GetLogger(nameof(UninstallWorkflow) + "-" + nameof(UnpackArtifactsStep))
            };
            _callback.SetProgressState(unpackStep.Progress);
            try
            {
                _log.LogOut("Unpacking artifacts");
                await unpackStep.DoAsync(cancelToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new Exception("Unpacking failed: " + e.Message, e);
            }

            _doneSteps.Push(unpackStep);

            // Patch
            if (manifest.IsPatch)
            {
                cancelToken.ThrowIfCancellationRequested();
                var patchStep = new PatchStep(_progress, basePath)
                {
                    BasePath = InstallPath(_installerSettings),
                    Analytics = _analytics,
                    Log = _logManager.GetLogger(nameof(InstallWorkflow) + "-" + nameof(PatchStep))
                };
                _callback.SetProgressState(patchStep.Progress);
                try
                {
                    _log.LogOut("Patching files");
                    await patchStep.DoAsync(cancelToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (DeltaUpdateFailedException e)
                {
                    // A failed delta update restarts the whole install from the fallback package
                    // when one is configured and differs from this package. Its code is returned
                    // directly, so the steps done here are not rolled back; in unattended mode the
                    // nested ProcessAsync exits the process itself.
                    _analytics.TrackEventFailToPatchInstall(e);
                    _log.LogError("Patching failed", e);
                    if (!String.IsNullOrEmpty(_installerSettings.InstallSettings.FallbackUrl) &&
                        _installerSettings.InstallSettings.FallbackUrl != _package)
                    {
                        _callback.ShowMessage(
                            "Sorry it looks like the update has gone wrong. We’ll have to reinstall Docker Desktop in full in order to fix this.",
                            "Retrying with full installer", false);
                        var newSettings = new InstallerSettingsGenerator().GenerateInstallSettingsForFallback(_installerSettings);
                        var installer = new InstallWorkflow(newSettings.InstallSettings.Package, _logManager, _analytics, _existingEnv, newSettings, _existingManifest);
                        installer.Initialize(_callback);
                        return await installer.ProcessAsync(cancelToken);
                    }
                    // With no usable fallback URL, the original delta exception is rethrown
                    // without a stage prefix.
                    throw;
                }
                catch (Exception e)
                {
                    throw new Exception("Patching failed: " + e.Message, e);
                }

                _doneSteps.Push(patchStep);
            }

            cancelToken.ThrowIfCancellationRequested();

            // Install
            if (_progress != null)
            {
                _progress.IsIndeterminate = true;
                _progress.MainText = "Installing...";
                _progress.SubText = "Installing components";
            }

            _callback.SetProgressState(_progress);
            // Actions run in manifest order; required actions always run, and optional ones run
            // only if enabled by default, by the prompt or by the settings rule above.
            foreach (var action in manifest.Actions.Where(a => !a.IsOptional || a.Enabled))
            {
                action.BasePath = InstallPath(_installerSettings);
                // Lets each action see what the uninstall recorded; the value is null when there
                // was no previous install.
                action.Info = uninstallInfo;
                action.Analytics = _analytics;
                action.Log = _logManager.GetLogger(nameof(InstallWorkflow) + "-" + action.GetType().Name);
                try
                {
                    _log.LogOut("Deploying component " + action.GetType());
                    _progress.SubText = "Deploying component: " + action.Description;
                    await action.DoAsync(cancelToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new Exception($"Component {action.GetType()} failed: " + e.Message, e);
                }

                // Pushed only after success, so a failing action is not undone itself, but every
                // action before it is.
                _doneSteps.Push(action);
                cancelToken.ThrowIfCancellationRequested();
            }
            
            // Register
            try
            {
                _log.LogOut("Registering product");
                // Registration is not pushed on the stack, so a later rollback does not remove it.
                RegisterProductStep.Register(InstallPath(_installerSettings), manifestStep.Manifest, manifestStep.ManifestJson, _installerSettings);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new Exception("Failed to register product: " + e.Message, e);
            }

            try
            {
                _log.LogOut("Cancel pending background download");
                // Stops any pending background download; on failure, registration is undone here
                // before the throw triggers rollback of the remaining steps.
                new BackgroundTransfer(_logManager, _analytics).CancelCurrentJob();
            }
            catch (Exception e)
            {
                // The rollback doesn't undo the registration, so it goes here.
                RegisterProductStep.Unregister(manifestStep.Manifest);
                throw new Exception("Failed to finish background job: " + e.Message, e);
            }

            _log.LogOut("Installation succeeded");
            _callback.SetSuccessMessage(_progress.Version, "Installation succeeded");
            return InstallationSucceeded;
        }


        /// <summary>
        /// Returns null when nothing is installed. Otherwise, unless AutoConfirm is set, it asks
        /// the user first; a refusal is tracked and thrown as a cancel, which rolls back the steps
        /// done so far.
        /// </summary>
        private async Task<UninstallInfo> UninstallAsync(ExistingInstallation existingEnv, Manifest manifest, CancellationToken cancelToken)
        {
            if (existingEnv == null)
            {
                return null;
            }
            
            if (!_installerSettings.UISettings.AutoConfirm && !_callback.AskForConfirmation(
                $"Do you want to replace your current version of Docker Desktop {existingEnv.DisplayVersion} ({existingEnv.Version}) with this new one {manifest.DisplayVersion} ({manifest.Version})?",
                "Are you sure?"))
            {
                _analytics.TrackActionCancelInstall();
                _log.LogOut("User canceled update");
                throw new OperationCanceledException();
            }
            return await PerformUninstall(cancelToken, manifest);
        }

        /// <summary>
        /// Delegates to BuildComparer; DoHandleD4WPackageAsync installs only when this returns true
        /// for the installed and new versions.
        /// </summary>
        private static bool IsVersionSuperior(string existingVer, string newVer)
        {
            return new BuildComparer().IsVersionSuperior(existingVer, newVer);
        }
    }

    /// <summary>
    /// A choice shown in the optional-features prompt; the base class just stores its state.
    /// </summary>
    public class PromptOption
    {
        public virtual bool IsEnabled { get; set; }
        public string Title { get; set; }
    }

    class StepPromptOption : PromptOption
    {
        private readonly IStep _step;

        /// <summary>
        /// Takes the step's description as the label the prompt shows.
        /// </summary>
        public StepPromptOption(IStep step)
        {
            _step = step;
            Title = step.Description;
        }

        /// <summary>
        /// Reads and writes go straight to the step, so a toggle in the prompt decides whether the
        /// install loop runs that optional action.
        /// </summary>
        public override bool IsEnabled
        {
            get => _step.Enabled;
            set => _step.Enabled = value;
        }
    }
}
