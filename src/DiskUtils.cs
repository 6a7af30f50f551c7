/*
 * Builds random paths inside a DockerDesktop folder under the system temp directory, and can
 * create a new folder at such a path.
 */
using System;
using System.IO;

namespace CommunityInstaller
{
    public class DiskUtils
    {
        public static String GetTempFileName()
        {
            var dir = Path.Combine(Path.GetTempPath(), "DockerDesktop");
            Directory.CreateDirectory(dir);

            // Removing the dot turns the random name into a single extensionless name, so it reads
            // as a folder name.
            return Path.Combine(dir, Path.GetRandomFileName().Replace(".", ""));
        }

        public static String CreateTempFolder()
        {
            var tmpFile = GetTempFileName();
            Directory.CreateDirectory(tmpFile);

            return tmpFile;
        }
    }

}
