/*
 * Returns the installed state as a pair. A manifest.json in the install path gives both an
 * ExistingInstallation and its parsed Manifest. A legacy MSI entry gives an installation flagged
 * IsMsi with a null manifest. Otherwise the result is (null, null). A channel URL from the global
 * overrides replaces the one in the manifest.
 */
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace CommunityInstaller
{
    /// <summary>
    /// Finds the installed version: the manifest.json that registration left in the install path,
    /// else a legacy MSI installation from its uninstall entry.
    /// </summary>
    public class ManifestAndExistingInstallationLoader
    {
        private readonly InstallerSettings _settings;
        private readonly ILogManager _logManager;

        public ManifestAndExistingInstallationLoader(InstallerSettings settings, ILogManager logManager)
        {
            _settings = settings;
            _logManager = logManager;
        }

        public (ExistingInstallation, Manifest) Load()
        {
            // With --dev, the installation is the folder of the running installer.
            var basePath = _settings.GlobalOverrides.UseDevExistingInstallation
                ? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                : InstallWorkflow.InstallPath(_settings);
            // A manifest here that fails to parse throws instead of falling back to the registry.
            var manifestPath = Path.Combine(basePath, "manifest.json");
            if (File.Exists(manifestPath))
            {
                var manifest = Manifest.Parse(File.ReadAllText(manifestPath), _logManager, _settings.UISettings.Unattended);
                return (new ExistingInstallation
                {
                    Version = manifest.Version,
                    DisplayVersion = manifest.DisplayVersion,
                    BasePath = basePath,
                    ChannelUrl = _settings.GlobalOverrides.ChannelUrl ?? manifest.ChannelUrl
                }, manifest);
            }

            // OpenSubKey returns null when the entry is absent; the ?. then skips the check and
            // using accepts the null.
            using (var key = Registry.LocalMachine.OpenSubKey(RegisterProductStep.UninstallKey))
            {
                // WindowsInstaller must be an integer value equal to 1; a string or any other
                // number does not count as MSI.
                if (key?.GetValue("WindowsInstaller") is int windowsInstaller && windowsInstaller == 1)
                {
                    return (new ExistingInstallation
                    {
                        IsMsi = true,
                        Version = key.GetValue("Version") as string,
                        DisplayVersion = key.GetValue("DisplayVersion") as string,
                        BasePath = key.GetValue("InstallLocation") as string
                    }, null);
                }
            }
            // Nothing is installed.
            return (null, null);
        }
    }
}
