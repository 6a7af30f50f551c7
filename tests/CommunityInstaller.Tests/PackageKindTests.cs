/*
 * Covers packages other than a 7z archive. An .msi is handed to msiexec. A legacy MSI installation
 * is removed before a 7z install. An .exe runs with flags rebuilt from the current settings. A
 * pre-downloaded installer from BackgroundTransfer runs elevated. The environment variables
 * MSIEXEC_RECORD and CHILD_EXIT steer the test programs, and CHILD_EXIT is cleared at the end
 * because it stays set for the rest of the process.
 */
using System;
using System.IO;
using Xunit;

namespace CommunityInstaller.Tests
{
    public class PackageKindTests
    {
        [Fact]
        public void AnMsiPackageIsHandedToMsiexec()
        {
            using (var folder = new TestFolder())
            {
                var record = Path.Combine(folder.Path, "msiexec.txt");
                Environment.SetEnvironmentVariable("MSIEXEC_RECORD", record);
                File.WriteAllText(Path.Combine(folder.Path, "setup.msi"), "msi");

                Assert.Equal(0, folder.Run("install", "-package", Path.Combine(folder.Path, "setup.msi")));

                // The expected call is /i, the package path and LAUNCH_APPLICATION_ON=1, and
                // nothing more.
                Assert.Matches(@"^/i \S+\.msi LAUNCH_APPLICATION_ON=1$", File.ReadAllText(record).Trim());
            }
        }

        [Fact]
        public void ALegacyMsiInstallationIsRemovedFirstAndOneThatStaysCancels()
        {
            using (var folder = new TestFolder())
            {
                const string upgradeCode = "{6E2F3AC9-FBD2-47AC-BDB9-0D8364594C06}";
                string first = upgradeCode + " {00000000-0000-0000-0000-000000000001}\n", second = upgradeCode + " {00000000-0000-0000-0000-000000000002}\n";
                var package = folder.Package("v1", TestFolder.Manifest("100"), ("a.txt", "a"));
                // MsiProducts holds one line per installed product, each pairing the same upgrade
                // code with a product code. After the install the line is gone.
                File.WriteAllText(folder.MsiProducts, first);

                Assert.Equal(0, folder.Run("install", "-package", package));
                Assert.Equal("", File.ReadAllText(folder.MsiProducts));
                Assert.Contains("Uninstalling msi based installation", folder.Log);

                File.WriteAllText(folder.MsiProducts, first + second);
                // With two products listed, only the first is removed. The one that stays ends the
                // run with code 2 and a logged MSI failure. The version flag keeps the earlier
                // install from ending the run with code 3 first.
                Assert.Equal(2, folder.Run("install", "-package", package, "--disable-version-check"));
                Assert.Equal(second, File.ReadAllText(folder.MsiProducts));
                Assert.Contains("MSI Uninstall failed", folder.Log);
            }
        }

        [Fact]
        public void AnExePackageRunsWithTheRegeneratedFlagsAndFailsOnItsExitCode()
        {
            using (var folder = new TestFolder())
            {
                var setup = folder.ChildProgram("setup.exe");
                Environment.SetEnvironmentVariable("CHILD_EXIT", "0");

                Assert.Equal(0, folder.Run("install", "-package", setup, "--setting", "a=b"));
                // The child gets the command and settings followed by the install dir, --quiet,
                // the log file and --append-logs, so its output ("child: install") lands in the
                // parent's log.
                Assert.Equal($"install --setting a=b --test-install-dir={folder.InstallDir} --quiet --log-output-file={folder.LogFile} --append-logs",
                    File.ReadAllText(folder.ChildArgsFile));
                Assert.Contains("child: install", folder.Log);

                Environment.SetEnvironmentVariable("CHILD_EXIT", "3");
                // A nonzero child exit becomes failure code 1, with the child's code in the
                // exception message.
                Assert.Equal(1, folder.Run("install", "-package", setup));
                Assert.Contains("Exception message: exit code 3", folder.Log);
                Environment.SetEnvironmentVariable("CHILD_EXIT", null);
            }
        }

        [Fact]
        public void APreDownloadedPackageRunsTheDownloadedInstallerElevated()
        {
            using (var folder = new TestFolder())
            using (var server = new TestServer())
            {
                server.Files["setup.exe"] = File.ReadAllBytes(folder.ChildProgram("setup.exe"));
                var transfer = new BackgroundTransfer(new ConsoleLogManager(), TestFolder.Analytics);
                // The setup.exe download is finished before the run starts. The full.7z URL is
                // only passed on, and it reappears as --fallback-url in the child's arguments.
                transfer.StartDownloadAsync(server.Url + "setup.exe", server.Url + "full.7z").Wait();
                Environment.SetEnvironmentVariable("CHILD_EXIT", "5");

                // docker:pre-downloaded selects the downloaded installer, and its exit code 5 is
                // returned unchanged.
                Assert.Equal(5, folder.Run("install", "-package", "docker:pre-downloaded"));

                Assert.StartsWith($"install --fallback-url={server.Url}full.7z --test-install-dir=", File.ReadAllText(folder.ChildArgsFile));
                Assert.EndsWith("--relaunch-as-admin", File.ReadAllText(folder.ChildArgsFile));
                // The transfer is back to Idle and completing it again throws, so the run used up
                // the download.
                Assert.Equal(BackgroundTransferState.Idle, transfer.CurrentState);
                Assert.Throws<AggregateException>(() => transfer.CompleteAsync().Wait());
                Environment.SetEnvironmentVariable("CHILD_EXIT", null);
            }
        }
    }
}
