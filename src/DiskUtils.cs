using System;
using System.IO;

namespace CommunityInstaller
{
    public class DiskUtils
    {
        /// <summary>
        /// Only builds a path; no file is created.
        /// </summary>
        public static String GetTempFileName()
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DockerDesktop");
            System.IO.Directory.CreateDirectory(dir);

            // Dropping the dot turns the random 8.3 name into 11 plain characters without an
            // extension, usable as a file or folder name.
            return System.IO.Path.Combine(dir, System.IO.Path.GetRandomFileName().Replace(".", ""));
        }

        public static String CreateTempFolder()
        {
            var tmpFile = GetTempFileName();
            System.IO.Directory.CreateDirectory(tmpFile);

            return tmpFile;
        }
    }

}
