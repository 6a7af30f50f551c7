/*
 * Builds the services shared by one run (analytics, wizard UI and logging) and loads any existing
 * installation and manifest. It then returns the handler that matches the requested command. The
 * installation and manifest are loaded once here and handed to whichever handler is chosen.
 */
using System.Collections.Generic;
using CommunityInstaller.Analytics;
using CommunityInstaller.Stubs;


namespace CommunityInstaller.Cmd
{
    static class CommandResolver
    {

        public static ICommandHandler Resolve(InstallerSettings settings)
        {
            var version = new Version();
            var analytics = new SegmentApi(settings, new TrackingSettings(new TrackingIdCreator()), version);

            // Quiet runs get the console UI instead of the graphical wizard.
            IWizardVisualStateCallback wizardUi = (settings.UISettings.Quiet == false) ? new Wizard() : new ConsoleWizardUI();

            ILogManager logManager = GetLogManager(settings);
            var log = logManager.GetLog<Program>();

            var loader = new ManifestAndExistingInstallationLoader(settings, logManager);
            // Either value can be null when nothing is installed. The handlers receive them as
            // they are.
            var (existingInstallation, existingManifest) = loader.Load();

            if (existingInstallation != null)
                log.LogOut($"Existing installation found: version={existingInstallation.Version}, displayVersion={existingInstallation.DisplayVersion}, basePath={existingInstallation.BasePath}, channelUrl={existingInstallation.ChannelUrl}");
            else
                log.LogOut($"No installation found");

            var uacModeDetector = new ProcessEnvironmentDetector(logManager);
            switch (settings.Command)
            {
                case Command.Install:
                    return new InstallHandler(uacModeDetector, logManager, wizardUi, analytics, existingInstallation, existingManifest);
                case Command.Uninstall:
                    return new UninstallHandler(uacModeDetector, logManager, wizardUi, analytics, existingInstallation, existingManifest);
                case Command.CheckForUpdate:
                    return new CheckForUpdateHandler(logManager, analytics, existingInstallation);
                default:
                    // A command value without a handler stops the run with an exception.
                    throw new System.InvalidOperationException("unknown command ");
            }
        }

        /// <summary>
        /// With no log file configured, logs go to the console plus the default log file. With one
        /// configured, logs go to that file only. If the log file's directory cannot be created or
        /// the file manager fails, the result is a console-only manager and any file logging is
        /// dropped.
        /// </summary>
        private static ILogManager GetLogManager(InstallerSettings settings)
        {
            var managers = new List<ILogManager>();
            
            var logFile = settings.LogSettings.LogFile;
            if (string.IsNullOrEmpty(logFile))
            {
                managers.Add(new ConsoleLogManager());
                logFile = Paths.LogFile;
            }

            try
            {
                var dir = new System.IO.FileInfo(logFile).Directory; 
                // Creating a directory that already exists does nothing, so repeated runs succeed.
                dir.Create();
                managers.Add(new FileLogManager(logFile, settings.LogSettings.AppendLogs));
            }
            catch
            {
                // Failed to log to the file,  try logging to the console
                return new ConsoleLogManager();
            }

            return new AggregateLogManager(managers);
        }
    }
}
