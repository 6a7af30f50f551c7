/*
 * Runs the uninstall command. It checks elevation first, then relaunches from a temp location if
 * needed. Only after both does it hand an UninstallWorkflow to the wizard. Start, cancellation and
 * failure are reported to analytics, and exceptions are rethrown to the caller.
 */
using System;
using CommunityInstaller.Analytics;
using CommunityInstaller.Service;

namespace CommunityInstaller.Cmd
{
    class UninstallHandler : ICommandHandler
    {
        private readonly IProcessEnvironmentDetector _uacModeDetector;
        private readonly ILogManager _logManager;
        private readonly IWizardVisualStateCallback _wizardUi;
        private readonly IAnalytics _analytics;
        private readonly ExistingInstallation _existingInstallation;
        private readonly Manifest _existingManifest;

        public UninstallHandler(IProcessEnvironmentDetector uacModeDetector, ILogManager logManager, IWizardVisualStateCallback wizardUi, IAnalytics analytics, ExistingInstallation existingInstallation, Manifest existingManifest)
        {
            _uacModeDetector = uacModeDetector;
            _logManager = logManager;
            _wizardUi = wizardUi;
            _analytics = analytics;
            _existingInstallation = existingInstallation;
            _existingManifest = existingManifest;
        }

        public int Run(InstallerSettings installerSettings)
        {
            // Elevation comes before the temp relaunch here, the opposite of the install order, so
            // the temp relaunch always happens from an elevated process.
            if (_uacModeDetector.IsAdministrator == false)
            {
                return _uacModeDetector.RelaunchAsAdmin(installerSettings, null);
            }

            if (_uacModeDetector.RelaunchFromTemp(installerSettings, _existingInstallation))
                return 0;
            
            // Counted only in the process that actually runs the workflow, not in the processes
            // that relaunched.
            _analytics.TrackEventUninstallStarted();

            try
            {
                _wizardUi.SetStateMachine(new UninstallWorkflow(_logManager, _analytics, _existingInstallation, _existingManifest, null));
                return _wizardUi.Start();
            }
            catch(OperationCanceledException)
            {
                _analytics.TrackEventCancelUninstall();
                throw;
            }
            catch (Exception ex)
            {
                _analytics.TrackEventFailToUninstall(ex);
                throw;
            }
        }
    }
}
