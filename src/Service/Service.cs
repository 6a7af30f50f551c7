/*
 * Wraps an open Windows service handle and drives the service through NativeMethods. It can start
 * the service, stop and delete it, and read its current state. Starting and stopping poll the
 * state once a second for about 30 seconds through WaitForStatusAsync. Failed Win32 calls raise
 * Win32ExceptionWithContext. Dispose releases the handle unless it is invalid.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace CommunityInstaller.Service
{
    class Service : IDisposable
    {
        private readonly Handle _handle;

        public Service(Handle handle)
        {
            _handle = handle;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // An invalid handle is never disposed. The disposing flag is not consulted.
            if (_handle.IsInvalid == false)
                _handle.Dispose();
        }

        public async Task StartAsync()
        {
            if (_handle.IsInvalid)
                throw new Exception("Failed to start invalid service");

            var state = GetState();
            // A service that is already running is left alone and counts as started.
            if (state == NativeMethods.SERVICE_STATE.SERVICE_RUNNING)
                return;

            if (!NativeMethods.StartService(_handle, 0, null))
                throw new Win32ExceptionWithContext("Failed to start service");

            var status = new NativeMethods.SERVICE_STATUS();
            if (!NativeMethods.QueryServiceStatus(_handle, ref status))
                throw new Win32ExceptionWithContext("Failed to query service status");

            await WaitForStatusAsync(NativeMethods.SERVICE_STATE.SERVICE_RUNNING);

            // WaitForStatusAsync returns quietly on timeout, so this re-check is what turns a
            // service that didn't start into an exception.
            if (GetState() != NativeMethods.SERVICE_STATE.SERVICE_RUNNING)
                throw new Exception("Failed to run service");
        }

        public async Task DeleteAsync()
        {
            // With no valid handle there is no service to remove, and the call returns without
            // error.
            if (_handle.IsInvalid)
                return;

            switch (GetState())
            {
                case NativeMethods.SERVICE_STATE.SERVICE_STOPPED:
                // A service that is still stopping is not waited for. Deletion is requested right
                // away, and Windows only marks such a service for deletion until it has stopped
                // and its handles are closed.
                case NativeMethods.SERVICE_STATE.SERVICE_STOP_PENDING:
                    // Already stopped
                    break;

                default:
                {
                    var status = new NativeMethods.SERVICE_STATUS();
                    if (!NativeMethods.ControlService(_handle, NativeMethods.SERVICE_CONTROL.STOP, ref status))
                        throw new Win32ExceptionWithContext("Failed to stop service");

                    // There is no re-check after this wait, so deletion is requested even if the
                    // stop did not finish within the timeout.
                    await WaitForStatusAsync(NativeMethods.SERVICE_STATE.SERVICE_STOPPED);
                }
                break;
            }

            if (!NativeMethods.DeleteService(_handle))
                throw new Win32ExceptionWithContext("Failed to delete service");
        }

        public NativeMethods.SERVICE_STATE GetState()
        {
            var status = new NativeMethods.SERVICE_STATUS();
            if (!NativeMethods.QueryServiceStatus(_handle, ref status))
                throw new Win32ExceptionWithContext("Failed to query service status");

            return status.dwCurrentState;
        }

        /// <summary>
        /// Checks the state before each one-second delay, so a state that already matches returns
        /// at once. After about 30 seconds it returns without error, and the caller decides what a
        /// missed state means.
        /// </summary>
        private async Task WaitForStatusAsync(NativeMethods.SERVICE_STATE state)
        {
            const double TimelapseInSeconds = 30;
            var sw = Stopwatch.StartNew();
            
            do // Timeout is 30 seconds
            {
                if (GetState() == state)
                    break;

                await Task.Delay(TimeSpan.FromSeconds(1));
            } while (sw.Elapsed < TimeSpan.FromSeconds(TimelapseInSeconds));
        }
    }
}
