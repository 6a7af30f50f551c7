/*
 * Checks when ProcessEnvironmentDetector starts another copy of the installer. RelaunchFromTemp
 * copies and relaunches only when the installer runs from inside the existing installation and the
 * settings do not already carry --remove-self. RelaunchAsAdmin starts nothing when
 * --relaunch-as-admin is already set.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CommunityInstaller.Tests
{
    public class ProcessEnvironmentDetectorTests
    {
        [Fact]
        public void RelaunchesFromATemporaryCopyOnlyFromInsideTheInstallation()
        {
            using (var folder = new TestFolder())
            {
                var parentLog = Path.Combine(folder.Path, "parent.txt");
                var detector = new ProcessEnvironmentDetector(new FileLogManager(parentLog, false));
                var settings = InstallerSettings.FromArgs(new[] { "uninstall", "--quiet", "--test-install-dir=" + folder.InstallDir, "--log-output-file=" + folder.LogFile });
                var installerFolder = Path.GetDirectoryName(typeof(InstallerSettings).Assembly.Location);

                // The first case is an installation somewhere else, and the second already carries
                // --remove-self; neither relaunches.
                Assert.False(detector.RelaunchFromTemp(settings, new ExistingInstallation { BasePath = folder.Path }));
                Assert.False(detector.RelaunchFromTemp(settings.WithRemoveSelf(), new ExistingInstallation { BasePath = installerFolder }));
                Assert.True(detector.RelaunchFromTemp(settings, new ExistingInstallation { BasePath = installerFolder }));

                // The parent log records the temporary copy's path, followed by the uninstall
                // command with --remove-self added.
                var copy = Regex.Match(File.ReadAllText(parentLog), "temporary copy: (.*) \"uninstall\".* --remove-self").Groups[1].Value;
                Assert.NotEqual(installerFolder, Path.GetDirectoryName(copy));
                // The relaunched copy removes its own temporary folder, allowed up to a minute.
                // Its log says no installation was found because the test install dir is empty.
                Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(Path.GetDirectoryName(copy)), TimeSpan.FromSeconds(60)));
                Assert.Contains("No installation found", folder.Log);
            }
        }

        [Fact]
        public void ARelaunchedRunDoesNotRelaunchAgain()
        {
            using (var folder = new TestFolder())
            {
                var installer = folder.ChildProgram("setup.exe");
                var detector = new ProcessEnvironmentDetector(new ConsoleLogManager());

                // It returns 1 and the child never writes its args file, so no process was
                // started.
                Assert.Equal(1, detector.RelaunchAsAdmin(InstallerSettings.FromArgs(new[] { "install", "--relaunch-as-admin" }), installer));
                Assert.False(File.Exists(folder.ChildArgsFile));
            }
        }
    }
}
