namespace CommunityInstaller
{
    public class ExistingInstallation
    {
        public string Version { get; set; }
        public string DisplayVersion { get; set; }
        public string BasePath { get; set; }
        public string ChannelUrl { get; set; }

        /// <summary>
        /// Installed by the legacy MSI package, which must be uninstalled first.
        /// </summary>
        public bool IsMsi { get; set; }
    }
}
