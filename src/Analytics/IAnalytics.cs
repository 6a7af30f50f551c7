/*
 * Declares the sink that install, uninstall and update code reports to: a user id plus one call
 * per event, where failures carry the exception and some events carry extra strings. Only the two
 * background-download calls return a Task and take a CancellationToken, so callers can await them
 * and bound them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CommunityInstaller.Analytics
{
    public interface IAnalytics
    {
        /// <summary>
        /// The id sent with every event; SegmentApi reads it from TrackingSettings, which creates
        /// it on first use.
        /// </summary>
        string GetUserId();
        void TrackActionAcceptUpdate();
        void TrackActionCancelInstall();
        void TrackActionCancelUpdate();
        void TrackEventBackgroundDownloadCompleted();
        Task TrackEventBackgroundDownloadCompletionFailedAsync(Exception exception, CancellationToken cancellationToken);
        void TrackEventCancelUninstall();
        void TrackEventCheckForUpdateInfo(string info);
        Task TrackEventDownloadBackgroundUpdateAsync(string url, string fallbackUrl, CancellationToken cancellationToken);
        void TrackEventFailToCheckForUpdate(Exception exception);
        void TrackEventFailToInstall(Exception exception);
        void TrackEventFailToPatchInstall(Exception exception);
        void TrackEventFailToUninstall(Exception exception);
        void TrackEventInstallStarted(string package, string fallbackUrl);
        void TrackEventProcessLock(List<string> processes);
        void TrackEventShowUpdateWindow();
        void TrackEventUninstallStarted();
    }
}
