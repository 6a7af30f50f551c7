/*
 * Models the installer command line as grouped settings objects and converts in both directions.
 * FromArgs reads a raw argument list into an InstallerSettings, and ToFlags writes one back into a
 * single argument string through Args.ToString. Parsing starts with the command word in the first
 * position, then each private Parse helper scans the whole list for its own flags; the
 * install-only and update-only groups are read only for the matching command. Any group not given
 * to the constructor is replaced by a default instance, so no group property is null after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommunityInstaller
{
    public class InstallerSettings
    {
        public Command Command { get; }
        public GlobalOverrides GlobalOverrides { get; }
        public UpdatesSettings UpdateSettings { get; }
        public UISettings UISettings { get; }
        public LogSettings LogSettings { get; }
        public InstallSettings InstallSettings { get; }
        public RelaunchSwitches RelaunchSwitches { get; }

        /// <summary>
        /// Non-null groups are stored as given, not copied, so two instances built from the same
        /// objects see each other's mutations; a null group gets a fresh default.
        /// </summary>
        public InstallerSettings(Command command, GlobalOverrides overrides = null, UpdatesSettings updatesSettings = null,
            UISettings uiSettings = null, LogSettings logSettings = null, InstallSettings installSettings = null, RelaunchSwitches relaunchSwitches = null)
        {
            Command = command;
            GlobalOverrides = overrides ?? new GlobalOverrides();
            UpdateSettings = updatesSettings ?? new UpdatesSettings();
            UISettings = uiSettings ?? new UISettings();
            LogSettings = logSettings ?? new LogSettings();
            InstallSettings = installSettings ?? new InstallSettings();
            RelaunchSwitches = relaunchSwitches ?? new RelaunchSwitches();
        }

        /// <summary>
        /// Appends tokens in a fixed order: the command word first, then command-specific flags,
        /// then global, UI, log and relaunch flags. For Install with Package "p", a custom setting
        /// k=v and Quiet set, the list is install, -package, p, --setting, k=v, --quiet. Keeping
        /// -package right after the command matters because FindPackage only looks for it at
        /// positions one and two.
        /// </summary>
        public string ToFlags()
        {
            var args = new List<string>();
            // A Command value outside these three cases adds no command word.
            switch (Command)
            {
                case Command.Install:
                    args.Add("install");
                    break;
                case Command.Uninstall:
                    args.Add("uninstall");
                    break;
                case Command.CheckForUpdate:
                    args.Add("check-for-update");
                    break;
            }

            if (Command == Command.Install)
            {
                if (!string.IsNullOrEmpty(InstallSettings.Package))
                {
                    args.Add("-package");
                    args.Add(InstallSettings.Package);
                }

                if (!string.IsNullOrEmpty(InstallSettings.FallbackUrl))
                {
                    args.Add($"--fallback-url={InstallSettings.FallbackUrl}");
                }

                // Each custom setting becomes a --setting token followed by key=value;
                // ParseCustomSettings rejects a pair whose key or value contains '=', since the
                // split then yields more than two parts.
                foreach (var custom in InstallSettings.CustomSettings)
                {
                    args.Add("--setting");
                    args.Add(custom.Key + '=' + custom.Value);
                }
            }
            // Update flags are emitted only for CheckForUpdate, matching FromArgs, which parses
            // them only for that command.
            if (Command == Command.CheckForUpdate)
            {
                if (UpdateSettings.AcceptCanaryUpdate)
                {
                    args.Add("--accept-canary-update");
                }
                if (UpdateSettings.IsPayingUser)
                {
                    args.Add("--paying-user");
                }
                if (UpdateSettings.BackgroundDownload)
                {
                    args.Add("--background-download");
                }
                if (UpdateSettings.CheckAvailable)
                {
                    args.Add("--check-available");
                }
                if (UpdateSettings.CheckDownload)
                {
                    args.Add("--check-download");
                }
            }

            if (GlobalOverrides.UseDevExistingInstallation)
            {
                args.Add("--dev");
            }

            // These overrides test for null rather than empty, so an empty string still emits the
            // flag with nothing after '='.
            if (GlobalOverrides.InstallerUrl != null)
            {
                args.Add("--test-installer-url=" + GlobalOverrides.InstallerUrl);
            }

            if (GlobalOverrides.ChannelUrl != null)
            {
                args.Add("--test-channel-url=" + GlobalOverrides.ChannelUrl);
            }

            if (GlobalOverrides.DisableVersionCheck)
            {
                args.Add("--disable-version-check");
            }

            if (GlobalOverrides.InstallPath != null)
            {
                args.Add("--test-install-dir=" + GlobalOverrides.InstallPath);
            }

            if (UISettings.Quiet)
            {
                args.Add("--quiet");
            }

            if (UISettings.AutoConfirm)
            {
                args.Add("--confirm");
            }

            if (UISettings.Unattended)
            {
                args.Add("--unattended");
            }

            if (UISettings.AutoCloseAndStartDocker)
            {
                args.Add("--auto-close-and-start-app");
            }
            if (!string.IsNullOrEmpty(LogSettings.LogFile))
            {
                args.Add("--log-output-file=" + LogSettings.LogFile);
            }

            if (LogSettings.AppendLogs)
            {
                args.Add("--append-logs");
            }

            if (RelaunchSwitches.IsRelaunchAsAdmin)
            {
                args.Add("--relaunch-as-admin");
            }

            if (RelaunchSwitches.RemoveSelf)
            {
                args.Add("--remove-self");
            }

            return Args.ToString(args);
        }

        /// <summary>
        /// Returns a copy with fresh RelaunchSwitches holding only RemoveSelf; IsRelaunchAsAdmin is
        /// not carried over from this instance, and every other group is shared with it by
        /// reference.
        /// </summary>
        public InstallerSettings WithRemoveSelf(bool value = true)
        {
            var relaunchSwitches = new RelaunchSwitches { RemoveSelf = value };
            return new InstallerSettings(Command, GlobalOverrides, UpdateSettings, UISettings, LogSettings, InstallSettings, relaunchSwitches);
        }

        /// <summary>
        /// Works like WithRemoveSelf: RemoveSelf is not carried over, so chaining the two keeps
        /// only the switch set by the last call.
        /// </summary>
        public InstallerSettings WithRelaunchAsAdmin(bool value = true)
        {
            var relaunchSwitches = new RelaunchSwitches { IsRelaunchAsAdmin = value };
            return new InstallerSettings(Command, GlobalOverrides, UpdateSettings, UISettings, LogSettings, InstallSettings, relaunchSwitches);
        }

        /// <summary>
        /// A null list is treated as empty, which ParseCommand maps to Install. The command is
        /// parsed first, so an unknown first argument throws before any other parsing; install and
        /// update groups are parsed only for their own command and left null otherwise, which the
        /// constructor turns into defaults. Example: ["uninstall", "--quiet"] yields Uninstall with
        /// Quiet set and a default InstallSettings.
        /// </summary>
        public static InstallerSettings FromArgs(IList<string> args)
        {
            if (args is null)
            {
                args = Array.Empty<string>();
            }

            var command = ParseCommand(args);
            var overrides = ParseOverrides(args);
            var updatesSettings = command == Command.CheckForUpdate ? ParseUpdateSettings(args) : null;
            var uiSettings = ParseUISettings(args);
            var logSettings = ParseLogSettings(args);
            var installSettings = command == Command.Install ? ParseInstallSettings(args) : null;
            var relaunchSwitches = ParseRelaunchSwitches(args);

            return new InstallerSettings(command, overrides, updatesSettings, uiSettings, logSettings, installSettings, relaunchSwitches);
        }

        /// <summary>
        /// Flag matching here and in the other Parse helpers ignores case and position, so a flag
        /// counts wherever it appears in the list.
        /// </summary>
        private static RelaunchSwitches ParseRelaunchSwitches(IList<string> args)
        {
            return new RelaunchSwitches
            {
                IsRelaunchAsAdmin = args.Contains("--relaunch-as-admin", StringComparer.InvariantCultureIgnoreCase),
                RemoveSelf = args.Contains("--remove-self", StringComparer.InvariantCultureIgnoreCase),
            };
        }

        /// <summary>
        /// Runs only for Install. Custom settings go through ParseCustomSettings first, so a
        /// repeated key has already been reduced to its last value before being added here.
        /// </summary>
        private static InstallSettings ParseInstallSettings(IList<string> args)
        {
            var settings = new InstallSettings
            {
                Package = FindPackage(args),
                FallbackUrl = Args.GetValue(args, "--fallback-url="),
            };

            var allCustomSettings = ParseCustomSettings(args);
            foreach (var kvp in allCustomSettings)
            {
                settings.CustomSettings.Add(kvp.Key, kvp.Value);
            }

            return settings;
        }

        private static LogSettings ParseLogSettings(IList<string> args)
        {
            return new LogSettings
            {
                LogFile = Args.GetValue(args, "--log-output-file="),
                AppendLogs = args.Contains("--append-logs", StringComparer.InvariantCultureIgnoreCase)
            };
        }

        private static UISettings ParseUISettings(IList<string> args)
        {
            return new UISettings
            {
                Quiet = args.Contains("--quiet", StringComparer.InvariantCultureIgnoreCase),
                AutoConfirm = args.Contains("--confirm", StringComparer.InvariantCultureIgnoreCase),
                Unattended = args.Contains("--unattended", StringComparer.InvariantCultureIgnoreCase),
                AutoCloseAndStartDocker = args.Contains("--auto-close-and-start-app", StringComparer.InvariantCultureIgnoreCase),
            };
        }

        /// <summary>
        /// Only a present --force= value changes ForceUpdate from null; bool.Parse accepts true or
        /// false in any letter case and throws FormatException for anything else.
        /// </summary>
        private static UpdatesSettings ParseUpdateSettings(IList<string> args)
        {
            bool? forceUpdate = null;
            var forceUpdateStr = Args.GetValue(args, "--force=");
            if (forceUpdateStr != null)
            {
                forceUpdate = bool.Parse(forceUpdateStr);
            }

            return new UpdatesSettings
            {
                AcceptCanaryUpdate = args.Contains("--accept-canary-update", StringComparer.InvariantCultureIgnoreCase),
                IsPayingUser = args.Contains("--paying-user", StringComparer.InvariantCultureIgnoreCase),
                BackgroundDownload = args.Contains("--background-download", StringComparer.InvariantCultureIgnoreCase),
                CheckAvailable = args.Contains("--check-available", StringComparer.InvariantCultureIgnoreCase),
                CheckDownload = args.Contains("--check-download", StringComparer.InvariantCultureIgnoreCase),
                ForceUpdate = forceUpdate,
            };
        }

        private static GlobalOverrides ParseOverrides(IList<string> args)
        {
            return new GlobalOverrides
            {
                InstallerUrl = Args.GetValue(args, "--test-installer-url="),
                ChannelUrl = Args.GetValue(args, "--test-channel-url="),
                UseDevExistingInstallation = args.Contains("--dev", StringComparer.InvariantCultureIgnoreCase),
                DisableVersionCheck = args.Contains("--disable-version-check", StringComparer.InvariantCultureIgnoreCase),
                InstallPath = Args.GetValue(args, "--test-install-dir=")
            };
        }

        /// <summary>
        /// Scans for exact, case-sensitive --setting tokens and reads the following token as
        /// key=value, so ["install", "--setting", "a=b"] gives {a: b}. A --setting in last position
        /// throws, as does a value without exactly one '=', such as "a" or "a=b=c". A later pair
        /// with the same key overwrites the earlier one.
        /// </summary>
        private static Dictionary<string, string> ParseCustomSettings(IList<string> args)
        {
            var results = new Dictionary<string, string>();
            for (var i = 0; i < args.Count; i++)
            {
                if (args[i] == "--setting")
                {
                    if (i == args.Count - 1)
                    {
                        throw new ArgumentException("Missing setting command line argument after --setting");
                    }
                    var setting = args[i + 1];
                    var split = setting.Split(new char[] { '=' });
                    if (split.Length != 2)
                    {
                        throw new ArgumentException("Invalid setting command line argument: " + setting);
                    }
                    results[split[0]] = split[1];
                }
            }
            return results;
        }

        /// <summary>
        /// Only the first argument is checked, ignoring case. An empty list and a leading
        /// --relaunch-as-admin both mean Install, so a list that starts with that switch instead of
        /// a command word is read as Install; any other leading word throws
        /// InvalidOperationException.
        /// </summary>
        private static Command ParseCommand(IList<string> args)
        {
            if (args.Count == 0 ||
                string.Equals("install", args[0], StringComparison.OrdinalIgnoreCase) ||
                string.Equals("--relaunch-as-admin", args[0], StringComparison.OrdinalIgnoreCase))
            {
                return Command.Install;
            }
            if (string.Equals("uninstall", args[0], StringComparison.OrdinalIgnoreCase))
            {
                return Command.Uninstall;
            }
            if (string.Equals("check-for-update", args[0], StringComparison.OrdinalIgnoreCase))
            {
                return Command.CheckForUpdate;
            }
            throw new InvalidOperationException("unknown command " + args[0]);
        }

        /// <summary>
        /// Takes the package from -package only when it is the exact second token and a value
        /// follows it, so ["install", "-package"] alone falls through. Otherwise it returns the
        /// res:DockerDesktop reference when the Resource object reports Exists, or null when
        /// neither applies.
        /// </summary>
        private static string FindPackage(IList<string> args)
        {
            if (args.Count > 2 && args[1] == "-package")
            {
                return args[2];
            }
            var res = new Resource("DockerDesktop", "#10");
            if (res.Exists())
            {
                return "res:DockerDesktop";
            }
            return null;
        }
    }
}
