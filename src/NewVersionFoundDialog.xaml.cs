/*
 * Shows the released version and its size through bindings to this window's own properties.
 * Install builds apply-update settings from the current ones and the two URLs, starts the same
 * executable elevated with them as flags and closes. Later closes without starting anything.
 * Accepted tells the caller which happened.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using CommunityInstaller.Analytics;

namespace CommunityInstaller
{
    /// <summary>
    /// Offers a released version; Install starts the update as an elevated run of the installer.
    /// </summary>
    public partial class NewVersionFoundDialog : Window
    {
        private readonly ILogManager _logManager;
        private readonly ILog _log;
        private readonly IAnalytics _analytics;
        private readonly InstallerSettings _settings;
        private readonly string _installerUrl;
        private readonly string _fallbackUrl;

        public string ReleasedVersion { get; }
        public string ReleasedDisplayVersion { get; }
        public long InstallerSizeInMiB { get; }

        /// <summary>
        /// True once the update has been started.
        /// </summary>
        public bool Accepted { get; private set; }

        public NewVersionFoundDialog(ILogManager logManager, IAnalytics analytics, InstallerSettings settings, string releasedVersion,
            string releasedDisplayVersion, string installerUrl, string fallbackUrl, long installerSizeInMiB)
        {
            InitializeComponent();
            _logManager = logManager;
            _log = logManager.GetLog<NewVersionFoundDialog>();
            _analytics = analytics;
            _settings = settings;
            _installerUrl = installerUrl;
            _fallbackUrl = fallbackUrl;
            ReleasedVersion = releasedVersion;
            ReleasedDisplayVersion = releasedDisplayVersion;
            InstallerSizeInMiB = installerSizeInMiB;
            // The XAML bindings resolve against the ReleasedVersion, ReleasedDisplayVersion and
            // InstallerSizeInMiB properties.
            DataContext = this;
        }

        void OnInstall(object sender, RoutedEventArgs e)
        {
            var update = new InstallerSettingsGenerator().GenerateApplyAppcastUpdateSettings(_settings, _logManager, _installerUrl, _fallbackUrl);
            // The runas verb asks for elevation and only works with UseShellExecute set to true.
            var startInfo = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, update.ToFlags())
            {
                Verb = "runas",
                UseShellExecute = true
            };
            try
            {
                _log.LogOut($"Starting the update: {startInfo.FileName} {startInfo.Arguments}");
                // The new process is not awaited; its handle is released right away.
                Process.Start(startInfo).Dispose();
                Accepted = true;
            }
            catch (Exception ex)
            {
                // Declining the elevation lands here too.
                _log.LogError("Failed to start the update", ex);
                // The exception is reported as an install failure.
                _analytics.TrackEventFailToInstall(ex);
            }
            // The dialog closes whether or not the start succeeded; Accepted tells the two cases
            // apart.
            Close();
        }

        void OnLater(object sender, RoutedEventArgs e) => Close();
    }
}
