namespace CommunityInstaller.Service
{
    public interface IProcessEnvironmentDetector
    {
        bool IsAdministrator { get; }

        /// <summary>
        /// Runs the installer (or installerPathOverride) elevated with the same settings, waits
        /// for it and returns its exit code.
        /// </summary>
        int RelaunchAsAdmin(InstallerSettings settings, string installerPathOverride);

        /// <summary>
        /// When the installer runs from inside the existing installation, starts a temporary copy
        /// of it with the same settings and returns true: this run then ends.
        /// </summary>
        bool RelaunchFromTemp(InstallerSettings settings, ExistingInstallation existingInstallation);
    }
}
