/*
 * Runs install, upgrade, patch and uninstall against one TestFolder and checks the files, stored
 * manifest, Run value and uninstall entry after each step. The exit codes it expects are 3 when
 * already up to date and 1 when a patch is refused or fails. A patch package is a manifest with
 * fromVersion plus entries ending in .new (replace or add) or .deleted (remove). Package contents
 * double as version markers: a.txt holding v1 means the first install is untouched.
 */
using System.IO;
using Xunit;

namespace CommunityInstaller.Tests
{
    public class UpdateTests
    {
        private const string AutoStart = "{ \"type\": \"autoStart\", \"exe\": \"bin/app.exe\", \"optional\": false }";

        /// <summary>
        /// This builds a manifest for version to, with the autoStart action and fromVersion passed
        /// in as the extra fragment.
        /// </summary>
        private static string Patch(string from, string to) =>
            TestFolder.Manifest(to, AutoStart, $", \"fromVersion\": \"{from}\"");

        [Fact]
        public void UninstallRemovesFilesActionsAndEntry()
        {
            using (var folder = new TestFolder())
            {
                Assert.Equal(0, folder.Run("install", "-package", folder.Package("v1", TestFolder.Manifest("1", AutoStart), ("bin/app.exe", "v1"))));

                // After this, a second uninstall with nothing installed still returns 0 and logs
                // that no installation was found.
                Assert.Equal(0, folder.Run("uninstall"));

                Assert.False(Directory.Exists(folder.InstallDir));
                Assert.Null(TestFolder.RunValue("app"));
                Assert.Null(TestFolder.UninstallEntry("Version"));
                Assert.Equal(0, folder.Run("uninstall"));
                Assert.Contains("No installation found", folder.Log);
            }
        }

        [Fact]
        public void InstallsANewerVersionOverTheInstalledOne()
        {
            using (var folder = new TestFolder())
            {
                folder.Run("install", "-package", folder.Package("v1", TestFolder.Manifest("1", AutoStart), ("bin/app.exe", "v1"), ("old.txt", "")));
                var v2 = folder.Package("v2", TestFolder.Manifest("2", AutoStart), ("bin/app.exe", "v2"));

                Assert.Equal(0, folder.Run("install", "-package", v2));

                // old.txt is not in v2 and is gone, so an upgrade replaces the whole tree instead
                // of merging into it.
                Assert.False(File.Exists(Path.Combine(folder.InstallDir, "old.txt")));
                Assert.Equal("v2", File.ReadAllText(Path.Combine(folder.InstallDir, "bin", "app.exe")));
                Assert.Equal("2", TestFolder.UninstallEntry("Version"));
                // The same version again returns 3. Adding --disable-version-check forces a
                // reinstall that returns 0.
                Assert.Equal(3, folder.Run("install", "-package", v2));
                Assert.Contains("Existing installation is up to date", folder.Log);
                Assert.Equal(0, folder.Run("install", "-package", v2, "--disable-version-check"));
            }
        }

        [Fact]
        public void PatchesTheInstalledVersion()
        {
            using (var folder = new TestFolder())
            {
                folder.Run("install", "-package", folder.Package("v1", TestFolder.Manifest("1", AutoStart), ("bin/app.exe", "v1"), ("gone.txt", "")));

                // Here .new replaces bin/app.exe and adds added.txt, .deleted removes gone.txt,
                // and the suffixes are dropped from the installed names.
                var patch = folder.Package("p2", Patch("1", "2"), ("bin/app.exe.new", "v2"), ("gone.txt.deleted", ""), ("added.txt.new", "added"));
                Assert.Equal(0, folder.Run("install", "-package", patch));

                Assert.Equal("v2", File.ReadAllText(Path.Combine(folder.InstallDir, "bin", "app.exe")));
                Assert.False(File.Exists(Path.Combine(folder.InstallDir, "gone.txt")));
                Assert.Equal("added", File.ReadAllText(Path.Combine(folder.InstallDir, "added.txt")));
                // The stored manifest is the patch's own, so its fromVersion is kept.
                Assert.Contains("\"fromVersion\": \"1\"", File.ReadAllText(Path.Combine(folder.InstallDir, "manifest.json")));
                Assert.NotNull(TestFolder.RunValue("app"));
            }
        }

        [Fact]
        public void APatchForAnotherVersionIsRefused()
        {
            using (var folder = new TestFolder())
            {
                folder.Run("install", "-package", folder.Package("v1", TestFolder.Manifest("1"), ("a.txt", "v1")));

                // A patch from version 2 is refused while 1 is installed, with exit code 1 and the
                // files untouched.
                Assert.Equal(1, folder.Run("install", "-package", folder.Package("p3", Patch("2", "3"), ("a.txt.new", "v3"))));

                Assert.Contains("Mismatch patch version: this updater only upgrades from 2 to 3", folder.Log);
                Assert.Equal("v1", File.ReadAllText(Path.Combine(folder.InstallDir, "a.txt")));
            }
        }

        [Fact]
        public void APatchThatFailsIsUndoneAndFallsBackToTheFullPackage()
        {
            using (var folder = new TestFolder())
            using (var server = new TestServer())
            {
                folder.Run("install", "-package", folder.Package("v1", TestFolder.Manifest("1"), ("a.txt", "v1"), ("b.txt", "v1")));
                // c.txt has neither suffix, so the patch fails. Afterwards a.txt and b.txt are as
                // in v1, so any entries already applied are undone.
                var broken = folder.Package("p2", Patch("1", "2"), ("a.txt.new", "v2"), ("b.txt.deleted", ""), ("c.txt", "neither new nor deleted"));

                Assert.Equal(1, folder.Run("install", "-package", broken));
                Assert.Contains("Patch entry 'c.txt' is neither .new nor .deleted", folder.Log);
                Assert.Equal("v1", File.ReadAllText(Path.Combine(folder.InstallDir, "a.txt")));
                Assert.True(File.Exists(Path.Combine(folder.InstallDir, "b.txt")));

                server.Files["full.7z"] = File.ReadAllBytes(folder.Package("v2", TestFolder.Manifest("2"), ("a.txt", "full v2")));
                // With --fallback-url, the failed patch is followed by the full package, which
                // replaces the tree and so removes b.txt.
                Assert.Equal(0, folder.Run("install", "-package", broken, "--fallback-url=" + server.Url + "full.7z"));
                Assert.Equal("full v2", File.ReadAllText(Path.Combine(folder.InstallDir, "a.txt")));
                Assert.False(File.Exists(Path.Combine(folder.InstallDir, "b.txt")));
            }
        }

        [Fact]
        public void AnUndoThatFailsDoesNotStopTheOthers()
        {
            using (var folder = new TestFolder())
            {
                var setting = "{ \"type\": \"settingsUpdate\", \"name\": \"testSetting\", \"value\": 1 }";
                folder.Run("install", "-package", folder.Package("v1", TestFolder.Manifest("1", AutoStart + "," + setting), ("bin/app.exe", "v1")));
                // Overwriting settings.json with text that is not JSON makes the settings step
                // fail when uninstall undoes it.
                File.WriteAllText(Paths.SettingsJson, "not json");

                // Uninstall still returns 0, and the other undo steps still remove the Run value
                // and the files.
                Assert.Equal(0, folder.Run("uninstall"));

                Assert.Contains("Action CommunityInstaller.SettingsUpdateAction failed", folder.Log);
                Assert.Null(TestFolder.RunValue("app"));
                Assert.False(Directory.Exists(folder.InstallDir));
                // settings.json is shared by the machine's tests, so it is deleted for later runs.
                File.Delete(Paths.SettingsJson);
            }
        }
    }
}
