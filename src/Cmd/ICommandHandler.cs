namespace CommunityInstaller.Cmd
{
    public interface ICommandHandler
    {
        /// <summary>
        /// Returns the process exit code.
        /// </summary>
        int Run(InstallerSettings settings);
    }

    /// <summary>
    /// The answer of check-for-update; its number is the exit code.
    /// </summary>
    public enum UpdateHandlerStatus
    {
        UpToDate,
        UpdateAvailable,
        UpdateNotAvailable,
        OsNotSupported,
        DownloadingInBackground,
        AlreadyDownloadingInBackground,
        AlreadyDownloaded,
        UpdateStarted,
        DismissedUpdate,
        TechnicalError
    }
}
