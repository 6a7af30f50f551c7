using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Windows.Data.Json;

namespace CommunityInstaller
{
    /// <summary>
    /// Makes an installation known: its manifest.json in the install path (read back by
    /// ManifestAndExistingInstallationLoader), its uninstall entry, and the custom settings.
    /// </summary>
    static class RegisterProductStep
    {
        private const string AppName = "Docker Desktop";
        internal const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName;

        public static void Register(string installPath, Manifest manifest, string manifestJson, InstallerSettings settings)
        {
            File.WriteAllText(Path.Combine(installPath, "manifest.json"), manifestJson);
            var installer = Assembly.GetExecutingAssembly();
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", manifest.DisplayVersion);
                key.SetValue("Version", manifest.Version);
                key.SetValue("InstallLocation", installPath);
                // The package ships the installer, under the name it runs with.
                key.SetValue("UninstallString", $"\"{Path.Combine(installPath, Path.GetFileName(installer.Location))}\" uninstall");
                key.SetValue("Publisher", installer.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "");
            }
            if (settings.InstallSettings.CustomSettings.Count > 0)
            {
                SettingsUpdateAction.UpdateSettings(json =>
                {
                    foreach (var setting in settings.InstallSettings.CustomSettings)
                        json.SetNamedValue(setting.Key, JsonValue.CreateStringValue(setting.Value));
                });
            }
        }

        public static void Unregister(Manifest manifest)
        {
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        }
    }
}
