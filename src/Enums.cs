namespace CommunityInstaller
{
    /// <summary>
    /// Shared by the steps of one uninstall.
    /// </summary>
    public class UninstallInfo
    {
    }

    public enum PackageKind
    {
        D4WPackage,
        LegacyMsi,
        PrePackagedExe
    }

    public enum BackgroundTransferState
    {
        Idle,
        DownloadInProgress,
        DownloadComplete,
        DownloadError
    }
}
