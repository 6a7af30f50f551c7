/*
 * Runs the install command in stages. A relaunch from a temp location comes first. Then comes the
 * pre-downloaded package path, then elevation, and finally the wizard driving an InstallWorkflow.
 * Each relaunch hands the work to another process and returns its result, so the wizard only
 * starts in an elevated process that didn't relaunch.
 */
using System;
using System.Diagnostics;
using System.IO;
using CommunityInstaller.Analytics;
using CommunityInstaller.Service;

namespace CommunityInstaller.Cmd
{
    class InstallHandler : ICommandHandler
    {
        private readonly IProcessEnvironmentDetector _uacModeDetector;
        private readonly ILogManager _logManager;
        private readonly IWizardVisualStateCallback _wizardUi;
        private readonly IAnalytics _analytics;
        private readonly ExistingInstallation _existingInstallation;
        private readonly Manifest _existingManifest;
        private readonly ILog _log;

        public InstallHandler(IProcessEnvironmentDetector uacModeDetector, ILogManager logManager, IWizardVisualStateCallback wizardUi, IAnalytics analytics, ExistingInstallation existingInstallation, Manifest existingManifest)
        {
            _uacModeDetector = uacModeDetector;
            _logManager = logManager;
            _wizardUi = wizardUi;
            _analytics = analytics;
            _existingInstallation = existingInstallation;
            _existingManifest = existingManifest;
            _log = logManager.GetLogger("InstallHandler");
        }

        public int Run(InstallerSettings settings)
        {
            // A true result means another process has taken over, so this one reports success and
            // stops.
            if (_uacModeDetector.RelaunchFromTemp(settings, _existingInstallation))
                return 0;

            // This package value means "install what the background transfer already downloaded".
            // It always relaunches elevated, even in a process that is already administrator.
            if (settings.InstallSettings.Package == "docker:pre-downloaded")
            {
                var (installerPath, predownloadedInstallerUrl) = new BackgroundTransfer(_logManager, _analytics).CompleteAsync().Result;
                // The install settings are rebuilt with only FallbackUrl set, so every other
                // install setting is left at its default for the relaunched process.
                settings = new InstallerSettings(settings.Command, settings.GlobalOverrides, settings.UpdateSettings, settings.UISettings, settings.LogSettings,
                    new InstallSettings
                    {
                        FallbackUrl = predownloadedInstallerUrl
                    }, settings.RelaunchSwitches);
                return RelaunchAsAdmin(settings, installerPathOverride: installerPath);
            }

            // A non-elevated process only relaunches itself as administrator and passes back that
            // run's exit code.
            if (_uacModeDetector.IsAdministrator == false)
                return RelaunchAsAdmin(settings, null);

            var workflow = new InstallWorkflow(settings.InstallSettings.Package, _logManager, _analytics, _existingInstallation, settings, _existingManifest);
            _wizardUi.SetStateMachine(workflow);
            return _wizardUi.Start();
        }
        
        /// <summary>
        /// After a successful elevated run, restarts Docker Desktop when this was an update, either
        /// because auto-close was requested or because Docker Desktop was running. That check
        /// happens before the relaunch. The app is started from the install path.
        /// </summary>
        private int RelaunchAsAdmin(InstallerSettings settings, string installerPathOverride)
        {
            bool isUpdating = settings.UISettings.AutoCloseAndStartDocker || Process.GetProcessesByName("Docker Desktop").Length != 0;

            int exitCode = _uacModeDetector.RelaunchAsAdmin(settings, installerPathOverride);

            if (isUpdating && exitCode == 0)
            {
                // Launch Docker Desktop
                try
                {
                    Process.Start(Path.Combine(InstallWorkflow.InstallPath(settings), "Docker Desktop.exe"));
                }
                catch (Exception ex)
                {
                    // A failed restart is only logged, and the installer's own exit code is still
                    // returned.
                    _log.LogError($"Failed to run the application: {ex}");
                }
            }

            return exitCode;
        }
    }
}
