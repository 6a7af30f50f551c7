/*
 * Implements the check-for-update command. It fetches the appcast from the installed channel URL,
 * lets AppcastParser pick a release, and then reports a status, starts a background download, or
 * shows a dialog. RunAsync first consults BackgroundTransfer, so repeated background or
 * check-download runs report an existing job instead of restarting it. UpdateAsync then applies
 * forced-update settings, the version comparison and the OS prerequisite in that order. The result
 * is an UpdateHandlerStatus cast to int for the process. Any other exception inside the
 * fetch-and-update block becomes TechnicalError.
 */
using CommunityInstaller.Analytics;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace CommunityInstaller.Cmd
{
    class CheckForUpdateHandler: ICommandHandler
    {
        private readonly ILogManager _logManager;
        private readonly IAnalytics _analytics;
        private readonly ExistingInstallation _existingInstallation;
        private readonly ILog _log;
        private readonly BackgroundTransfer _backgroundTransfer;

        public CheckForUpdateHandler(ILogManager logManager, IAnalytics analytics, ExistingInstallation existingInstallation)
        {
            _logManager = logManager;
            _analytics = analytics;
            _existingInstallation = existingInstallation;
            _log = logManager.GetLog<CheckForUpdateHandler>();
            _backgroundTransfer = new BackgroundTransfer(_logManager, _analytics);
        }

        /// <summary>
        /// Blocks the calling thread until the async check finishes.
        /// </summary>
        public int Run(InstallerSettings settings) => RunAsync(settings).Result;

        public async Task<int> RunAsync(InstallerSettings settings)
        {
            // The transfer state matters only for background or check-download runs. Interactive
            // checks ignore it.
            if (settings.UpdateSettings.BackgroundDownload || settings.UpdateSettings.CheckDownload)
            {
                switch (_backgroundTransfer.CurrentState)
                {
                    case BackgroundTransferState.DownloadInProgress:
                        // Already in progress
                        return (int)UpdateHandlerStatus.AlreadyDownloadingInBackground;
                    case BackgroundTransferState.DownloadComplete:
                        // Already downloaded
                        return (int)UpdateHandlerStatus.AlreadyDownloaded;
                    // After an error, the failed job is cancelled and the check continues, so a
                    // new download can be started below.
                    case BackgroundTransferState.DownloadError:
                        // Error
                        _backgroundTransfer.CancelCurrentJob();
                        break;
                    
                    // With no job present, a check-download run reports nothing available and
                    // starts nothing. A background-download run goes on to fetch the appcast.
                    default:
                        // Not started:
                        if (settings.UpdateSettings.CheckDownload)
                            // Wait for this to complete
                            return (int)UpdateHandlerStatus.UpdateNotAvailable;
                        // Let it through
                        break;
                }
            }

            // Null when no installation was found at startup, so there is no channel URL or
            // installed version to compare against.
            if (_existingInstallation == null)
            {
                _analytics.TrackEventFailToCheckForUpdate(new Exception("No local installation found. No update"));
                _log.LogOut("No local installation found. No update");
                return (int)UpdateHandlerStatus.UpdateNotAvailable;
            }

            try
            {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("Docker-Desktop", ""));

                    string url = _existingInstallation.ChannelUrl;
                    // The channel URL comes from the existing installation, so the appcast follows
                    // whichever channel is installed.
                    var result = client.GetStringAsync(url).Result;
                    var status = await UpdateAsync(settings, _existingInstallation, result);
                    return (int)status;
                }
            }
            catch (OperationCanceledException)
            {
                // An OperationCanceledException that reaches this handler is reported as the user
                // dismissing the update.
                _analytics.TrackActionCancelUpdate();
                return (int)UpdateHandlerStatus.DismissedUpdate;
            }
            catch (Exception ex)
            {
                // The cause is kept as the inner exception, and the process result becomes
                // TechnicalError.
                _analytics.TrackEventFailToCheckForUpdate(new Exception("Unable to find a new version:" + ex.Message, ex));
                _log.LogError("Unable to find a new version", ex);
                return (int)UpdateHandlerStatus.TechnicalError;
            }
        }

        /// <summary>
        /// Decides the outcome from the parsed appcast. Forced settings come first, then the
        /// version check, then the OS requirement. After that comes either a background download, a
        /// bare "available" answer, or the dialog.
        /// </summary>
        private async Task<UpdateHandlerStatus> UpdateAsync(InstallerSettings settings, ExistingInstallation existingInstallation, string xml)
        {
            var userId = _analytics.GetUserId();
            var product = new AppcastParser(_logManager.GetLog<AppcastParser>(), xml, existingInstallation.DisplayVersion, settings.UpdateSettings.AcceptCanaryUpdate, settings.UpdateSettings.IsPayingUser, settings.UpdateSettings.ForceUpdate, userId);
            // The delta lookup uses the installed build Version, not its DisplayVersion.
            var (installerUrl, installerLength) = product.Installer(existingInstallation.Version);

            // A global override replaces only the primary URL. The fallback stays the appcast's
            // full installer.
            installerUrl = settings.GlobalOverrides.InstallerUrl ?? installerUrl;
            var fallbackUrl = product.FullInstallerUrl;

            var releasedVersion = product.Version;
            var releasedDisplayVersion = product.ShortVersionString;
            _log.LogOut($"Appcast found: version={releasedVersion}, displayVersion={releasedDisplayVersion}, date={product.PubDate}, installerUrl={installerUrl}");

            // Forcing true skips the version check. Without BackgroundDownload it returns at once,
            // before the OS check. With BackgroundDownload it continues through the OS check to
            // the download.
            if (settings.UpdateSettings.ForceUpdate == true)
            {
                _log.LogOut("Forcing update to: update available");
                if (!settings.UpdateSettings.BackgroundDownload)
                    return UpdateHandlerStatus.UpdateAvailable;
            }
            else if (settings.UpdateSettings.ForceUpdate == false)
            {
                // Forcing false reports up to date without looking at versions.
                _log.LogOut("Forcing update to: up to date");
                return UpdateHandlerStatus.UpToDate;
            }
            else if (!settings.GlobalOverrides.DisableVersionCheck)
            {
                // Only when ForceUpdate is null and version checking isn't disabled: a release
                // that is not newer than the installed build ends the check here.
                if (new BuildComparer().IsVersionSuperior(existingInstallation.Version, releasedVersion) == false)
                {
                    _analytics.TrackEventCheckForUpdateInfo("Up to date");
                    _log.LogOut("Up to date");
                    return UpdateHandlerStatus.UpToDate;
                }
            }

            var minimumSystemVersion = product.MinimumSystemVersion;
            // When the appcast gives no minimum OS version, the OS check is skipped entirely.
            if (string.IsNullOrEmpty(minimumSystemVersion))
            {
                _log.LogOut("No minimumSystemVersion specified");
            }
            else if (new OsVersionPreRequisite(_logManager) { Expression = minimumSystemVersion }.IsFullFilled == false)
            {
                _analytics.TrackEventCheckForUpdateInfo("Os not supported");
                _log.LogOut("Os not supported");
                return UpdateHandlerStatus.OsNotSupported;
            }

            // Download runs return here, so they never reach the CheckAvailable answer or the
            // dialog.
            if (settings.UpdateSettings.BackgroundDownload || settings.UpdateSettings.CheckDownload)
            {
                // Start downloading and return
                _log.LogOut("Start download async");
                await _backgroundTransfer.StartDownloadAsync(installerUrl, fallbackUrl);
                return UpdateHandlerStatus.DownloadingInBackground;
            }
            if (settings.UpdateSettings.CheckAvailable)
            {
                _log.LogOut("Update available");
                return UpdateHandlerStatus.UpdateAvailable;
            }

            _analytics.TrackEventShowUpdateWindow();
            // Integer division to whole mebibytes, so 524288000 bytes gives 500. Anything under 1
            // MiB, or a missing length, gives 0.
            var installerSize = installerLength / 1024 / 1024;

            if (ShowNewVersionDialog(settings, releasedVersion, releasedDisplayVersion, installerUrl, fallbackUrl, installerSize))
            {
                _analytics.TrackActionAcceptUpdate();
                return UpdateHandlerStatus.UpdateStarted;
            }
            
            _analytics.TrackActionCancelUpdate();
            return UpdateHandlerStatus.DismissedUpdate;
        }

        /// <summary>
        /// Kept apart from UpdateAsync because it names WPF types: the runs that never show the
        /// dialog don't load them, so they also run where WPF can't.
        /// </summary>
        private bool ShowNewVersionDialog(InstallerSettings settings, string releasedVersion, string releasedDisplayVersion,
            string installerUrl, string fallbackUrl, long installerSize)
        {
            var d = new NewVersionFoundDialog(_logManager, _analytics, settings, releasedVersion, releasedDisplayVersion, installerUrl,
                fallbackUrl, installerSize);

            // Application.Run shows the dialog and blocks until the application shuts down, which
            // by default happens when that window closes. Accepted is read only after that.
            var app = new System.Windows.Application();
            app.Run(d);

            return d.Accepted;
        }
    }
}
