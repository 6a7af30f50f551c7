/*
 * Drives a single BITS download job for a background update, found by a fixed display name.
 * StartDownloadAsync creates and starts the job, and CurrentState maps the job's BITS state onto
 * BackgroundTransferState. CompleteAsync hands the finished file to the caller, and
 * CancelCurrentJob drops the job. Every member looks the job up again through the COM manager
 * instead of caching it, so the state read in one call can differ in the next. ComExtensions turns
 * the COM out-parameter getters into return values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WindowsBits;

namespace CommunityInstaller
{
    public class BackgroundTransfer
    {
        private readonly BackgroundCopyManager5_0 _backgroundCopyManager;
        private readonly ILog _log;
        private readonly Analytics.IAnalytics _analytics;

        /// <summary>
        /// This name is the only link between calls: any download job that carries it counts as the
        /// current update job.
        /// </summary>
        private const string BitsJobDisplayName = "Docker Desktop Update";

        public BackgroundTransfer(ILogManager logManager, Analytics.IAnalytics analytics)
        {
            _backgroundCopyManager = new BackgroundCopyManager5_0Class();
            _log = logManager.GetLog<BackgroundTransfer>();
            _analytics = analytics;
        }

        private IEnumerable<IBackgroundCopyJob> GetCurrentCopyJobs()
        {
            // Jobs are fetched one at a time with Next, up to the count read before the loop, and
            // yielded lazily so FirstOrDefault stops enumerating at the first match.
            _backgroundCopyManager.EnumJobs(0, out IEnumBackgroundCopyJobs jobs);
            jobs.GetCount(out uint jobCount);
            
            for (uint i = 0; i < jobCount; i++)
            {
                uint fetched = 0;
                jobs.Next(1, out IBackgroundCopyJob current, ref fetched);
                yield return current;
            }
        }

        private IBackgroundCopyJob GetDockerDesktopUpdateJob()
        {
            // Only download-type jobs with the fixed display name match, and the first one in
            // enumeration order wins.
            return GetCurrentCopyJobs()
                .Where(j => j.Type() == BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD)
                .Where(j => j.DisplayName() == BitsJobDisplayName)
                .FirstOrDefault();
        }

        public BackgroundTransferState CurrentState
        {
            get
            {
                var job = GetDockerDesktopUpdateJob();
                if (job == null)
                    return BackgroundTransferState.Idle;

                _log.LogOut($"Found job {job.DisplayName()} with state {job.State()}");

                // Queued, connecting, transferring and transient-error states all count as still
                // in progress, since BITS keeps retrying; a transient error only adds a log line.
                switch (job.State())
                {
                    case BG_JOB_STATE.BG_JOB_STATE_QUEUED:
                    case BG_JOB_STATE.BG_JOB_STATE_CONNECTING:
                    case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING:
                        return BackgroundTransferState.DownloadInProgress;

                    case BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR:
                        job.GetError(out IBackgroundCopyError err);
                        if (err != null)
                        {
                            err.GetErrorDescription(1033, out string errorDescription);
                            _log.LogOut("Job is in transient error: " + errorDescription);
                        }
                        return BackgroundTransferState.DownloadInProgress;

                    case BG_JOB_STATE.BG_JOB_STATE_SUSPENDED:
                        // This should never happen. Let's assume that we can recover by canceling and starting over.
                        job.Cancel();
                        // Reading this property has a side effect here: a suspended job is
                        // cancelled and Idle is returned.
                        return BackgroundTransferState.Idle;

                    case BG_JOB_STATE.BG_JOB_STATE_ERROR:
                        job.GetError(out IBackgroundCopyError err2);
                        if (err2 != null)
                        {
                            err2.GetErrorDescription(1033, out string errDescription2);
                            _log.LogOut("Job is in error: " + errDescription2);
                        }
                        return BackgroundTransferState.DownloadError;

                    case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
                    case BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED:
                        return BackgroundTransferState.DownloadComplete;

                    case BG_JOB_STATE.BG_JOB_STATE_CANCELLED:
                        return BackgroundTransferState.Idle;

                    default:
                        // Any state outside the listed ones throws instead of being guessed.
                        throw new InvalidOperationException($"Unrecognized BITS job state {job.State()}");
                }
            }
        }


        public async Task<IBackgroundCopyJob> StartDownloadAsync(string url, string fallbackUrl)
        {
            // Any existing job with the name blocks a new one, whatever its state, so callers must
            // complete or cancel that job first.
            if(GetDockerDesktopUpdateJob() != null)
            {
                throw new InvalidOperationException("There is already a Docker Desktop Update job");
            }

            _backgroundCopyManager.CreateJob(BitsJobDisplayName, BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out GUID _, out IBackgroundCopyJob job);
            job.SetPriority(BG_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND);

            var folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Docker Desktop Installer");
            Directory.CreateDirectory(folderPath);

            // The local file name comes from the URL's hash code and sits under the per-user local
            // application data folder, which is created first if missing.
            var localName = Path.Combine(folderPath, $"update-{url.GetHashCode()}.exe");
            job.AddFile(url, localName);
            if (fallbackUrl != null && fallbackUrl != url)
            {
                // BITS will try each file in order until one succeeds, that's why we use the description here which is not used for something else.
                job.SetDescription(fallbackUrl);
            }

            // New BITS jobs start suspended, so Resume is what begins the transfer.
            job.Resume();

            // Reporting is capped at two seconds so a slow analytics call cannot hold up the
            // caller for long; the job is already running by then.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2.0)))
            {
                await _analytics.TrackEventDownloadBackgroundUpdateAsync(url, fallbackUrl, timeout.Token);
            }

            return job;
        }

        /// <summary>
        /// Indicates that the background download is done so that the application can take over the file.
        /// </summary>
        /// <returns>
        /// A tuple with the path to the downloaded file and the actual URL used.
        /// </returns>
        public async Task<(string path, string url)> CompleteAsync()
        {
            var job = GetDockerDesktopUpdateJob();
            if(job == null)
            {
                throw new InvalidOperationException("Cannot find the background download job");
            }

            // A transferred job must be completed to move the file into place, and Complete leaves
            // it in the acknowledged state that is checked next; a job that is already
            // acknowledged skips this block.
            if(job.State() == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
            {
                try
                {
                    job.Complete();
                    _analytics.TrackEventBackgroundDownloadCompleted();
                }
                catch(Exception ex)
                {
                    // If we can't complete, probably because the file is locked by an anti-virus, don't let the app try to open this file.
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2.0)))
                    {
                        await _analytics.TrackEventBackgroundDownloadCompletionFailedAsync(ex, timeout.Token);
                    }

                    // On failure the event is reported and the job is cancelled, so no
                    // half-completed file is handed over; the original exception is then rethrown.
                    job.Cancel();
                    throw;
                }
            }

            // Every state other than acknowledged throws. For error and transient-error states,
            // the BITS error description is added to the message; otherwise that part shows as
            // empty.
            if(job.State() != BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED)
            {
                string ex = null;
                if(job.State() == BG_JOB_STATE.BG_JOB_STATE_ERROR || job.State() == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR)
                {
                    job.GetError(out IBackgroundCopyError err);
                    if(err != null)
                    {
                        err.GetErrorDescription(1033, out ex);
                    }
                }

                throw new InvalidOperationException($"Job is supposed to be Acknowledged. Actual state is {job.State()}. Error is {ex}");
            }

            // The description holds the fallback URL set in StartDownloadAsync, and an empty
            // description is returned as a null url.
            job.GetDescription(out string description);

            return (
                path: job.FirstFileLocalPath(), 
                url: (description == "" ? null : description)
            );
        }
        
        public void CancelCurrentJob()
        {
            var job = GetDockerDesktopUpdateJob();
            // Does nothing when no matching job exists.
            job?.Cancel();
        }
    }

    static class ComExtensions
    {
        public static string DisplayName(this IBackgroundCopyJob job)
        {
            job.GetDisplayName(out string result);
            return result;
        }

        public static BG_JOB_TYPE Type(this IBackgroundCopyJob job)
        {
            job.GetType(out BG_JOB_TYPE result);
            return result;
        }

        public static BG_JOB_STATE State(this IBackgroundCopyJob job)
        {
            job.GetState(out BG_JOB_STATE result);
            return result;
        }

        /// <summary>
        /// Only the first file of the job is read, matching the single file that StartDownloadAsync
        /// adds.
        /// </summary>
        public static string FirstFileLocalPath(this IBackgroundCopyJob job)
        {
            job.EnumFiles(out IEnumBackgroundCopyFiles files);
            uint fetched = 0;
            files.Next(1, out IBackgroundCopyFile file, ref fetched);
            file.GetLocalName(out string result);
            return result;
        }
    }
}
