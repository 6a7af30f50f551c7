/*
 * Turns each event into a JSON track body and posts it over HTTP. The synchronous Track methods
 * wrap the async send and cancel it after two seconds, while the two async methods use the
 * caller's token instead. Every body carries the user id from TrackingSettings and the running
 * version under context.app.version. Event properties travel as name/value pairs and end up as a
 * string dictionary.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CommunityInstaller.Analytics
{
    /// <summary>
    /// Sends each event as a Segment track call to the endpoint with the write key of App.config.
    /// With no write key there, nothing is sent; a failure never reaches the installer.
    /// </summary>
    public class SegmentApi : IAnalytics
    {
        /// <summary>
        /// Bounds only the synchronous sends. Reading the id file and serializing the body happen
        /// before the post and are not covered by it.
        /// </summary>
        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(2);
        private readonly TrackingSettings _trackingSettings;
        private readonly Stubs.Version _version;
        /// <summary>
        /// Both settings are read once per instance from the appSettings of App.config; a missing
        /// key gives null.
        /// </summary>
        private readonly string _endpoint = ConfigurationManager.AppSettings["SegmentEndpoint"];
        private readonly string _writeKey = ConfigurationManager.AppSettings["SegmentWriteKey"];

        public SegmentApi(InstallerSettings settings, TrackingSettings trackingSettings, Stubs.Version version)
        {
            _trackingSettings = trackingSettings;
            _version = version;
        }

        public string GetUserId() => _trackingSettings.UserId;

        public void TrackActionAcceptUpdate() => Track(AnalyticEvents.ActionAcceptUpdate);
        public void TrackActionCancelInstall() => Track(AnalyticEvents.ActionCancelInstall);
        public void TrackActionCancelUpdate() => Track(AnalyticEvents.ActionCancelUpdate);
        public void TrackEventBackgroundDownloadCompleted() => Track(AnalyticEvents.EventBackgroundDownloadCompleted);
        public void TrackEventCancelUninstall() => Track(AnalyticEvents.EventCancelUninstall);
        public void TrackEventShowUpdateWindow() => Track(AnalyticEvents.EventShowUpdateWindow);
        public void TrackEventUninstallStarted() => Track(AnalyticEvents.EventUninstallStarted);
        public void TrackEventCheckForUpdateInfo(string info) => Track(AnalyticEvents.EventCheckForUpdateInfo, ("info", info));
        public void TrackEventFailToCheckForUpdate(Exception exception) => Track(AnalyticEvents.EventFailToCheckForUpdate, ("error", exception.Message));
        public void TrackEventFailToInstall(Exception exception) => Track(AnalyticEvents.EventFailToInstall, ("error", exception.Message));
        public void TrackEventFailToPatchInstall(Exception exception) => Track(AnalyticEvents.EventFailToPatchInstall, ("error", exception.Message));
        public void TrackEventFailToUninstall(Exception exception) => Track(AnalyticEvents.EventFailToUninstall, ("error", exception.Message));
        public void TrackEventInstallStarted(string package, string fallbackUrl) => Track(AnalyticEvents.EventInstallStarted, ("package", package), ("fallbackUrl", fallbackUrl));
        /// <summary>
        /// The names are joined into one property, so ["a.exe", "b.exe"] is sent as "a.exe, b.exe".
        /// </summary>
        public void TrackEventProcessLock(List<string> processes) => Track(AnalyticEvents.EventProcessLock, ("processes", string.Join(", ", processes)));

        public Task TrackEventBackgroundDownloadCompletionFailedAsync(Exception exception, CancellationToken cancellationToken) =>
            SendAsync(AnalyticEvents.EventBackgroundDownloadCompletionFailed, cancellationToken, ("error", exception.Message));

        public Task TrackEventDownloadBackgroundUpdateAsync(string url, string fallbackUrl, CancellationToken cancellationToken) =>
            SendAsync(AnalyticEvents.EventDownloadBackgroundUpdate, cancellationToken, ("url", url), ("fallbackUrl", fallbackUrl));

        private void Track(AnalyticEvents analyticEvent, params (string name, string value)[] properties)
        {
            using (var timeout = new CancellationTokenSource(SendTimeout))
            {
                // Wait blocks the caller. SendAsync catches everything, including the
                // cancellation, so the wait ends when the post finishes or after two seconds.
                SendAsync(analyticEvent, timeout.Token, properties).Wait();
            }
        }

        private async Task SendAsync(AnalyticEvents analyticEvent, CancellationToken cancellationToken, params (string name, string value)[] properties)
        {
            // This check sits before the try. With no key, GetUserId is never called, so no id
            // file is created either.
            if (string.IsNullOrEmpty(_writeKey))
                return;
            try
            {
                // A name given twice keeps its last value: ("a","1"), ("a","2") sends a = "2".
                var props = new Dictionary<string, string>();
                foreach (var (name, value) in properties)
                    props[name] = value;
                // The anonymous type's property names become the JSON keys; @event is written as
                // "event".
                var body = JsonConvert.SerializeObject(new
                {
                    userId = GetUserId(),
                    @event = analyticEvent.GetEventType(),
                    properties = props,
                    context = new { app = new { version = _version.ToString() } }
                });
                using (var client = new HttpClient())
                {
                    // HTTP Basic authorization with the write key as the user name and an empty
                    // password.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(_writeKey + ":")));
                    // The response status is not checked, so an event the server rejects goes
                    // unnoticed.
                    var content = new StringContent(body, Encoding.UTF8, "application/json");
                    (await client.PostAsync(_endpoint, content, cancellationToken).ConfigureAwait(false)).Dispose();
                }
            }
            catch (Exception)
            {
                // Analytics never make the installer fail.
            }
        }
    }
}
