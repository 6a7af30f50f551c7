using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace CommunityInstaller
{
    /// <summary>
    /// A Restart Manager session (rstrtmgr.dll): register files, list the processes that hold
    /// them, shut those down. Dispose ends the session.
    /// </summary>
    public class ResourceManager : IDisposable
    {
        private const int ErrorMoreData = 234;
        private const int RmForceShutdown = 0x1;
        private readonly uint _session;

        public ResourceManager()
        {
            var key = new string('\0', NativeMethods.CchRmSessionKey + 1);
            Check(NativeMethods.RmStartSession(out _session, 0, key));
        }

        public void AddOwnedFileSystemEntries(List<string> files)
        {
            Check(NativeMethods.RmRegisterResources(_session, (uint)files.Count, files.ToArray(), 0, null, 0, null));
        }

        public List<RMProcessInfo> GetLockingAppsAndServices()
        {
            uint needed = 0;
            uint count = 0;
            NativeMethods.RM_PROCESS_INFO[] infos = null;
            int result;
            // The list may grow between the two calls, so it is asked for until it fits.
            do
            {
                infos = new NativeMethods.RM_PROCESS_INFO[needed];
                count = needed;
                result = NativeMethods.RmGetList(_session, out needed, ref count, infos, out _);
            } while (result == ErrorMoreData);
            Check(result);
            return infos.Take((int)count).Select(info => new RMProcessInfo(info)).ToList();
        }

        public void ShutdownLockingAppsAndServices()
        {
            Check(NativeMethods.RmShutdown(_session, RmForceShutdown, IntPtr.Zero));
        }

        public void Dispose()
        {
            NativeMethods.RmEndSession(_session);
        }

        private static void Check(int result)
        {
            if (result != 0)
                throw new Win32Exception(result);
        }

        public class RMProcessInfo
        {
            public int ProcessId { get; }
            public string AppName { get; }

            internal RMProcessInfo(NativeMethods.RM_PROCESS_INFO info)
            {
                ProcessId = info.Process.dwProcessId;
                AppName = info.strAppName;
            }

            public override string ToString() => $"{AppName} ({ProcessId})";
        }

        internal static class NativeMethods
        {
            public const int CchRmSessionKey = 32;
            private const int CchRmMaxAppName = 255;
            private const int CchRmMaxSvcName = 63;

            [StructLayout(LayoutKind.Sequential)]
            public struct RM_UNIQUE_PROCESS
            {
                public int dwProcessId;
                public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct RM_PROCESS_INFO
            {
                public RM_UNIQUE_PROCESS Process;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
                public string strAppName;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
                public string strServiceShortName;
                public int ApplicationType;
                public uint AppStatus;
                public uint TSSessionId;
                [MarshalAs(UnmanagedType.Bool)]
                public bool bRestartable;
            }

            [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
            public static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

            [DllImport("rstrtmgr.dll")]
            public static extern int RmEndSession(uint pSessionHandle);

            [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
            public static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
                uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

            [DllImport("rstrtmgr.dll")]
            public static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
                [In, Out] RM_PROCESS_INFO[] rgAffectedApps, out uint lpdwRebootReasons);

            [DllImport("rstrtmgr.dll")]
            public static extern int RmShutdown(uint pSessionHandle, int lActionFlags, IntPtr fnStatus);
        }
    }
}
