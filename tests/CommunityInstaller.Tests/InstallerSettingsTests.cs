/*
 * Checks that InstallerSettings.FromArgs sorts command-line arguments into its sections, that
 * ToFlags regenerates a command line which parses back to the same values, and which malformed
 * arguments throw which exceptions. The Args quoting, lookup and removal helpers are also checked
 * directly. SplitLikeWindows does the argument splitting so that the round trip passes through a
 * real command-line string.
 */
using System;
using Xunit;

// The jobs share the registry, settings.json and the BITS queue of this machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommunityInstaller.Tests
{
    public class InstallerSettingsTests
    {
        [Fact]
        public void FromArgsReadsBackWhatToFlagsWrites()
        {
            // The values with spaces (C:\a b, /tmp/x y) force ToFlags to quote them, and --setting
            // k=v checks a switch whose value is the next token.
            var args = new[]
            {
                "install", "-package", @"C:\a b\pkg.7z", "--fallback-url=http://host/full.7z", "--setting", "k=v",
                "--test-install-dir=/tmp/x y", "--test-channel-url=http://host/appcast.xml", "--disable-version-check", "--dev",
                "--quiet", "--confirm", "--unattended", "--log-output-file=/tmp/log.txt", "--append-logs", "--relaunch-as-admin"
            };
            var settings = InstallerSettings.FromArgs(args);

            var flags = settings.ToFlags();
            // The flags from the reparsed settings are compared with the first flags, which shows
            // the round trip is stable, not only that each value survives.
            var again = InstallerSettings.FromArgs(SplitLikeWindows(flags));

            Assert.Equal(flags, again.ToFlags());
            Assert.Equal(Command.Install, again.Command);
            Assert.Equal(@"C:\a b\pkg.7z", again.InstallSettings.Package);
            Assert.Equal("http://host/full.7z", again.InstallSettings.FallbackUrl);
            Assert.Equal("v", again.InstallSettings.CustomSettings["k"]);
            Assert.Equal("/tmp/x y", again.GlobalOverrides.InstallPath);
            Assert.Equal("http://host/appcast.xml", again.GlobalOverrides.ChannelUrl);
            Assert.True(again.GlobalOverrides.DisableVersionCheck && again.GlobalOverrides.UseDevExistingInstallation);
            Assert.True(again.UISettings.Quiet && again.UISettings.AutoConfirm && again.UISettings.Unattended);
            Assert.Equal("/tmp/log.txt", again.LogSettings.LogFile);
            Assert.True(again.LogSettings.AppendLogs);
            Assert.True(again.RelaunchSwitches.IsRelaunchAsAdmin);
        }

        [Fact]
        public void UpdateSwitchesAreReadOnlyForCheckForUpdate()
        {
            // --force=TRUE is accepted in upper case. ToFlags leaves force out of its output, so
            // force is not passed on.
            var check = InstallerSettings.FromArgs(new[] { "check-for-update", "--check-download", "--paying-user", "--force=TRUE" });
            Assert.True(check.UpdateSettings.CheckDownload && check.UpdateSettings.IsPayingUser);
            Assert.True(check.UpdateSettings.ForceUpdate);
            Assert.Equal("\"check-for-update\" --paying-user --check-download", check.ToFlags());

            // Update-only and install-only switches given to uninstall are ignored rather than
            // raising errors.
            var uninstall = InstallerSettings.FromArgs(new[] { "uninstall", "--check-download", "--setting", "k=v" });
            Assert.False(uninstall.UpdateSettings.CheckDownload);
            Assert.Empty(uninstall.InstallSettings.CustomSettings);
        }

        /// <summary>
        /// The error cases are: a switch before the command, a force value that is not a boolean,
        /// --setting with no value, and a setting value with two equals signs.
        /// </summary>
        [Theory]
        [InlineData(typeof(InvalidOperationException), "--quiet", "install")]
        [InlineData(typeof(FormatException), "check-for-update", "--force=yes")]
        [InlineData(typeof(ArgumentException), "install", "--setting")]
        [InlineData(typeof(ArgumentException), "install", "--setting", "a=b=c")]
        public void BadArgumentsThrow(Type expected, params string[] args)
        {
            Assert.Throws(expected, () => InstallerSettings.FromArgs(args));
        }

        [Fact]
        public void ArgsQuotesValuesAndReadsThemBack()
        {
            // The command and the value containing a space get quotes, the empty argument is
            // dropped, and the already quoted "foo" comes out with a single pair of quotes.
            Assert.Equal("\"install\" --dir=\"C:\\a b\" -v \"foo\"", Args.ToString(new[] { "install", "--dir=C:\\a b", "-v", "", "\"foo\"" }));
            Assert.Equal("C:\\a=b", Args.GetValue(new[] { "--dir=\"C:\\a=b\"" }, "--dir="));
            // A bare switch with no equals sign gives null, not an empty string.
            Assert.Null(Args.GetValue(new[] { "--dir" }, "--dir"));
            // Remove drops both the spaced form (--drop value) and the joined form (--drop=1), and
            // keeps the rest in order.
            Assert.Equal(new[] { "--keep", "x" }, Args.Remove(new[] { "--drop", "value", "--keep", "--drop=1", "x" }, "--drop"));
        }

        /// <summary>
        /// Splits a command line on spaces outside double quotes and drops the quotes, as Windows
        /// does for a program's arguments.
        /// </summary>
        private static string[] SplitLikeWindows(string commandLine)
        {
            var args = new System.Collections.Generic.List<string>();
            var current = new System.Text.StringBuilder();
            var quoted = false;
            // The appended space flushes the last argument inside the loop, so no extra step is
            // needed after it.
            foreach (var c in commandLine + " ")
            {
                // A quote only toggles the state and is never copied, so "C:\a b" becomes C:\a b
                // as one argument.
                if (c == '"')
                    quoted = !quoted;
                else if (c == ' ' && !quoted)
                {
                    // This skips runs of spaces, and it also drops an argument that was only "".
                    if (current.Length > 0)
                        args.Add(current.ToString());
                    current.Clear();
                }
                else
                    current.Append(c);
            }
            return args.ToArray();
        }
    }
}
