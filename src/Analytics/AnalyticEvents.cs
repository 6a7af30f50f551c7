namespace CommunityInstaller.Analytics
{
    /// <summary>
    /// One value an event; GetEventType gives the name that is sent.
    /// </summary>
    public enum AnalyticEvents
    {
        ActionAcceptUpdate,
        ActionCancelInstall,
        ActionCancelUpdate,
        EventBackgroundDownloadCompleted,
        EventBackgroundDownloadCompletionFailed,
        EventCancelUninstall,
        EventCheckForUpdateInfo,
        EventDownloadBackgroundUpdate,
        EventFailToCheckForUpdate,
        EventFailToInstall,
        EventFailToPatchInstall,
        EventFailToUninstall,
        EventInstallStarted,
        EventProcessLock,
        EventShowUpdateWindow,
        EventUninstallStarted
    }
}
