/*
 * Drives the installer end to end through TestFolder and TestServer. TestFolder builds 7z
 * packages, runs the installer, and reads back the install directory, log, uninstall entry and Run
 * values. TestServer serves package bytes over HTTP. Each test first checks the exit code, then
 * the effects: files copied, manifest written, registry values and settings.json changed, or, on
 * failure, that nothing was left behind. The last test calls Manifest.Parse directly to show that
 * osCondition filters actions out before anything runs.
 */
using System.IO;
using Xunit;

namespace CommunityInstaller.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// The action fragments are joined with a comma into the manifest's action list. The
        /// autoStart exe path is relative to the package root, which is why the Run value is only
        /// expected to end with app.exe.
        /// </summary>
        private const string AutoStart = "{ \"type\": \"autoStart\", \"exe\": \"bin/app.exe\", \"optional\": false }";
        private const string Setting = "{ \"type\": \"settingsUpdate\", \"name\": \"testSetting\", \"value\": 42 }";

        [Fact]
        public void InstallsAPackageFromAFile()
        {
            using (var folder = new TestFolder())
            {
                // The manifest version "100" is expected back as DisplayVersion "1.0.100", so the
                // uninstall entry's display form is built from the manifest version.
                var package = folder.Package("v1", TestFolder.Manifest("100", AutoStart + "," + Setting), ("bin/app.exe", "app"));

                Assert.Equal(0, folder.Run("install", "-package", package));

                Assert.Equal("app", File.ReadAllText(Path.Combine(folder.InstallDir, "bin", "app.exe")));
                Assert.Contains("\"version\": \"100\"", File.ReadAllText(Path.Combine(folder.InstallDir, "manifest.json")));
                Assert.Equal("1.0.100", TestFolder.UninstallEntry("DisplayVersion"));
                Assert.Equal(folder.InstallDir, TestFolder.UninstallEntry("InstallLocation"));
                Assert.EndsWith("app.exe", (string)TestFolder.RunValue("app"));
                Assert.Contains("\"testSetting\": 42", File.ReadAllText(Paths.SettingsJson));
            }
        }

        [Fact]
        public void InstallsThePackageEmbeddedInTheExecutable()
        {
            using (var folder = new TestFolder())
            {
                var package = folder.Package("v1", TestFolder.Manifest("100"), ("a.txt", "embedded"));

                // The resource name decides the outcome: the package embedded as DockerDesktop
                // installs, but the same package under Other fails with code 1. The version flag
                // keeps the already installed version 100 from ending the second run as up to
                // date, so the result reflects the resource lookup.
                Assert.Equal(0, folder.Start(folder.InstallerWithResource("DockerDesktop", package), "install"));
                Assert.Equal("embedded", File.ReadAllText(Path.Combine(folder.InstallDir, "a.txt")));
                Assert.Equal("1.0.100", TestFolder.UninstallEntry("DisplayVersion"));
                Assert.Contains("Using package: res:DockerDesktop", folder.Log);

                Assert.Equal(1, folder.Start(folder.InstallerWithResource("Other", package), "install", "--disable-version-check"));
                Assert.Contains("Installation failed", folder.Log);
            }
        }

        [Fact]
        public void DownloadsAPackageFromAUrl()
        {
            using (var folder = new TestFolder())
            using (var server = new TestServer())
            {
                server.Files["v1.7z"] = File.ReadAllBytes(folder.Package("v1", TestFolder.Manifest("100"), ("a.txt", "a")));

                Assert.Equal(0, folder.Run("install", "-package", server.Url + "v1.7z"));
                Assert.True(File.Exists(Path.Combine(folder.InstallDir, "a.txt")));

                // A 404 from the server becomes exit code 1, with the HTTP error text in the log.
                Assert.Equal(1, folder.Run("install", "-package", server.Url + "missing.7z", "--disable-version-check"));
                Assert.Contains("Download failed: Response status code does not indicate success: 404", folder.Log);
            }
        }

        [Fact]
        public void AFailedPrerequisiteOrAMissingPackageInstallsNothing()
        {
            using (var folder = new TestFolder())
            {
                // The build number is set high so that this prerequisite fails and its
                // errorMessage is logged.
                var prerequisite = ", \"prerequisites\": [ { \"type\": \"osVersion\", \"expression\": \"[BuildNumber] >= 99999\", \"errorMessage\": \"too old\" } ]";
                var package = folder.Package("v1", TestFolder.Manifest("100", extra: prerequisite), ("a.txt", "a"));

                Assert.Equal(1, folder.Run("install", "-package", package));
                Assert.Contains("Prerequisite failed: too old", folder.Log);
                // The prerequisite is checked before anything is written, so the install directory
                // is never created.
                Assert.False(Directory.Exists(folder.InstallDir));

                // A local path that does not exist is also reported as a download failure, so file
                // paths and URLs go through the same fetch step.
                Assert.Equal(1, folder.Run("install", "-package", Path.Combine(folder.Path, "missing.7z")));
                Assert.Contains("Download failed: Could not find file", folder.Log);
                Assert.False(Directory.Exists(folder.InstallDir));
                Assert.Null(TestFolder.UninstallEntry("Version"));
            }
        }

        [Fact]
        public void AFailingActionRollsBackTheStepsDone()
        {
            using (var folder = new TestFolder())
            {
                // The helper program does not exist, so this action fails. It comes after
                // autoStart, so the asserts check that the Run value written by the earlier step
                // is removed again, together with the files and the uninstall entry.
                var failing = "{ \"type\": \"killLockingProcesses\", \"exe\": \"missing-helper\", \"args\": \"\" }";
                var package = folder.Package("v1", TestFolder.Manifest("100", AutoStart + "," + failing), ("bin/app.exe", "app"));

                Assert.Equal(1, folder.Run("install", "-package", package));

                Assert.Contains("Component CommunityInstaller.KillLockingProcessesAction failed", folder.Log);
                Assert.Null(TestFolder.RunValue("app"));
                Assert.False(Directory.Exists(folder.InstallDir));
                Assert.Null(TestFolder.UninstallEntry("Version"));
            }
        }

        [Fact]
        public void AnActionForAnotherWindowsVersionIsLeftOut()
        {
            // The two autoStart actions have opposite build conditions. The test expects b.exe, so
            // it assumes a client Windows with build 10000 or later.
            var json = TestFolder.Manifest("100",
                "{ \"type\": \"autoStart\", \"exe\": \"a.exe\", \"optional\": false, \"osCondition\": \"[BuildNumber] < 10000\" }," +
                "{ \"type\": \"autoStart\", \"exe\": \"b.exe\", \"optional\": false, \"osCondition\": \"[BuildNumber] >= 10000 && [InstallationType] = Client\" }");

            // Parse drops actions whose osCondition is false, so the left-out action never appears
            // in Actions. The third argument is passed as false here and is named unattended
            // elsewhere.
            var manifest = Manifest.Parse(json, new ConsoleLogManager(), false);

            Assert.Equal("b.exe", ((AutoStartAction)Assert.Single(manifest.Actions)).Executable);
        }
    }
}
