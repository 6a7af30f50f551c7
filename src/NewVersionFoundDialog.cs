namespace CommunityInstaller
{
    public class NewVersionFoundDialog : System.Windows.Window
    {
        public bool Accepted { get; private set; }
        public NewVersionFoundDialog(ILogManager logManager, Analytics.IAnalytics analytics, InstallerSettings settings, string releasedVersion, string releasedDisplayVersion, string installerUrl, string fallbackUrl, long installerSizeInMiB) { }
    }
}
