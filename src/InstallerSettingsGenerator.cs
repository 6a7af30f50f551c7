/*
 * Derives settings for follow-up installer runs from the settings of the current run, each method
 * building a new InstallerSettings rather than changing the original. Global overrides are passed
 * on by reference in every case, while UI and log settings are either shared or rebuilt depending
 * on the run.
 */
namespace CommunityInstaller
{
    public class InstallerSettingsGenerator
    {
        /// <summary>
        /// Keeps the fallback URL and custom settings but drops Package, so when these flags are
        /// parsed again FindPackage falls back to the resource check. Logging goes to
        /// logManager.OutFile in append mode, and relaunch switches reset to defaults.
        /// </summary>
        public InstallerSettings GenerateDownloadedUpdaterSettings(InstallerSettings originSettings, ILogManager logManager)
        {
            var installSettings = new InstallSettings
            {
                FallbackUrl = originSettings.InstallSettings.FallbackUrl
            };
            foreach (var kvp in originSettings.InstallSettings.CustomSettings)
            {
                installSettings.CustomSettings.Add(kvp.Key, kvp.Value);
            }
            return new InstallerSettings(Command.Install, originSettings.GlobalOverrides, updatesSettings: null,
                                                uiSettings: originSettings.UISettings,
                                                logSettings: new LogSettings { AppendLogs = true, LogFile = logManager.OutFile },
                                                installSettings: installSettings);
        }

        /// <summary>
        /// Forces AutoConfirm while copying only Unattended and Quiet from the original UI
        /// settings. The fallback is set only when it is non-empty and differs from installerUrl;
        /// with both equal to "u", no --fallback-url is emitted.
        /// </summary>
        public InstallerSettings GenerateApplyAppcastUpdateSettings(InstallerSettings originSettings, ILogManager logManager, string installerUrl, string fallbackUrl)
        {
            var installerSettings = new InstallerSettings(Command.Install, originSettings.GlobalOverrides, null,
                uiSettings: new UISettings { AutoConfirm = true, Unattended = originSettings.UISettings.Unattended, Quiet = originSettings.UISettings.Quiet },
                logSettings: new LogSettings { AppendLogs = true, LogFile = logManager.OutFile },
                installSettings: new InstallSettings { Package = installerUrl });
            if (!string.IsNullOrEmpty(fallbackUrl) && fallbackUrl != installerUrl)
            {
                installerSettings.InstallSettings.FallbackUrl = fallbackUrl;
            }
            return installerSettings;
        }

        public InstallerSettings GenerateUninstallSettings(InstallerSettings originSettings)
        {
            return new InstallerSettings(Command.Uninstall, originSettings.GlobalOverrides);
        }
        /// <summary>
        /// Shares the UI and log settings objects with the original run.
        /// </summary>
        public InstallerSettings GenerateInstallSettingsForFallback(InstallerSettings originSettings)
        {
            return new InstallerSettings(Command.Install, originSettings.GlobalOverrides, updatesSettings: null,
                uiSettings: originSettings.UISettings,
                logSettings: originSettings.LogSettings,
                installSettings: FallbackInstallerSetting(originSettings.InstallSettings));
        }

        /// <summary>
        /// Promotes the original fallback URL to Package and does not copy FallbackUrl, while every
        /// custom setting is carried over.
        /// </summary>
        private InstallSettings FallbackInstallerSetting(InstallSettings origin)
        {
            var installSettings = new InstallSettings
            {
                Package = origin.FallbackUrl
            };
            foreach (var kvp in origin.CustomSettings)
            {
                installSettings.CustomSettings.Add(kvp.Key, kvp.Value);
            }
            return installSettings;
        }
    }
}
