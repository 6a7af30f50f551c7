using System.Collections.Generic;

namespace CommunityInstaller
{
    public enum Command
    {
        Install,
        Uninstall,
        CheckForUpdate
    }

    /// <summary>
    /// Test and development overrides; a null string means not given.
    /// </summary>
    public class GlobalOverrides
    {
        public string InstallerUrl { get; set; }
        public string ChannelUrl { get; set; }
        public string InstallPath { get; set; }
        public bool UseDevExistingInstallation { get; set; }
        public bool DisableVersionCheck { get; set; }
    }

    public class UpdatesSettings
    {
        public bool AcceptCanaryUpdate { get; set; }
        public bool IsPayingUser { get; set; }
        public bool BackgroundDownload { get; set; }
        public bool CheckAvailable { get; set; }
        public bool CheckDownload { get; set; }
        public bool? ForceUpdate { get; set; }
    }

    public class UISettings
    {
        public bool Quiet { get; set; }
        public bool AutoConfirm { get; set; }
        public bool Unattended { get; set; }
        public bool AutoCloseAndStartDocker { get; set; }
    }

    public class LogSettings
    {
        public string LogFile { get; set; }
        public bool AppendLogs { get; set; }
    }

    public class InstallSettings
    {
        public string Package { get; set; }
        public string FallbackUrl { get; set; }
        public Dictionary<string, string> CustomSettings { get; } = new Dictionary<string, string>();
    }

    public class RelaunchSwitches
    {
        public bool IsRelaunchAsAdmin { get; set; }
        public bool RemoveSelf { get; set; }
    }
}
