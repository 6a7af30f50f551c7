using System;
using System.IO;

namespace CommunityInstaller
{
    public static class Paths
    {
        public static string LogFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DockerDesktop", "install-log.txt");

        /// <summary>
        /// The app's own settings, which it reads at start.
        /// </summary>
        public static string SettingsJson => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Docker", "settings.json");
    }
}
