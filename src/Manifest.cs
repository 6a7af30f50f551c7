/*
 * Parses manifest JSON into version fields, prerequisites and three action lists. The Windows
 * version is looked up at most once per parse, and only if some action has an osCondition.
 * Prerequisites are stored unevaluated; each is checked later through
 * OsVersionPreRequisite.IsFullFilled. Every action list is non-null, since a missing array reads
 * as empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.Data.Json;

namespace CommunityInstaller
{
    /// <summary>
    /// The package's manifest.json. A patch package names the version it applies to in fromVersion.
    /// </summary>
    public class Manifest
    {
        public string Version { get; private set; }
        public string DisplayVersion { get; private set; }
        public string ChannelUrl { get; private set; }
        public string FromVersion { get; private set; }
        /// <summary>
        /// Only a patch manifest names fromVersion, so its presence alone marks a patch.
        /// </summary>
        public bool IsPatch => FromVersion != null;
        public List<OsVersionPreRequisite> PreRequisites { get; } = new List<OsVersionPreRequisite>();
        public List<IStep> Actions { get; private set; }
        public List<IStep> BeforeUpdateActions { get; private set; }
        public List<IStep> BeforeUninstallActions { get; private set; }

        /// <summary>
        /// Builds the actions through their FromJson; an action whose osCondition doesn't match
        /// this Windows version is left out. An unknown type throws.
        /// </summary>
        public static Manifest Parse(string json, ILogManager logManager, bool unattended)
        {
            var root = JsonObject.Parse(json);
            // Lazy defers WindowsOSVersion.Get until the first osCondition needs it.
            var osVersion = new Lazy<WindowsOSVersion>(WindowsOSVersion.Get);
            // version and displayVersion have no default, so GetNamedString throws when they are
            // missing. channelUrl and fromVersion become null.
            var manifest = new Manifest
            {
                Version = root.GetNamedString("version"),
                DisplayVersion = root.GetNamedString("displayVersion"),
                ChannelUrl = root.GetNamedString("channelUrl", null),
                FromVersion = root.GetNamedString("fromVersion", null),
            };
            // A missing prerequisites array reads as empty.
            foreach (var value in root.GetNamedArray("prerequisites", new JsonArray()))
            {
                var jobj = value.GetObject();
                var type = jobj.GetNamedString("type");
                // osVersion is the only accepted type; any other type aborts the whole parse.
                if (type != "osVersion")
                    throw new InvalidDataException("Unknown prerequisite type: " + type);
                manifest.PreRequisites.Add(new OsVersionPreRequisite(logManager)
                {
                    Expression = jobj.GetNamedString("expression"),
                    ErrorMessage = jobj.GetNamedString("errorMessage", "")
                });
            }
            // Order matters: each list is built in the manifest's order, and steps run in that
            // order.
            manifest.Actions = ParseActions(root, "actions", unattended, osVersion);
            manifest.BeforeUpdateActions = ParseActions(root, "beforeUpdateActions", unattended, osVersion);
            manifest.BeforeUninstallActions = ParseActions(root, "beforeUninstallActions", unattended, osVersion);
            return manifest;
        }

        private static List<IStep> ParseActions(JsonObject root, string name, bool unattended, Lazy<WindowsOSVersion> osVersion)
        {
            // Each action is built before its osCondition is checked, so an unknown type throws
            // even in an entry that this Windows version would have skipped. ToList runs the query
            // at once.
            return root.GetNamedArray(name, new JsonArray())
                .Select(value => ParseAction(value.GetObject(), unattended))
                .Where(action => action.OSCondition == null || action.OSCondition.Match(osVersion.Value))
                .ToList();
        }

        /// <summary>
        /// killLockingProcesses is the only action type that receives the unattended flag.
        /// </summary>
        private static IStep ParseAction(JsonObject jobj, bool unattended)
        {
            var type = jobj.GetNamedString("type");
            switch (type)
            {
                case "createGroup":
                    return CreateGroupAction.FromJson(jobj);
                case "addToGroup":
                    return AddToGroupAction.FromJson(jobj);
                case "autoStart":
                    return AutoStartAction.FromJson(jobj);
                case "killLockingProcesses":
                    return KillLockingProcessesAction.FromJson(jobj, unattended);
                case "settingsUpdate":
                    return SettingsUpdateAction.FromJson(jobj);
                default:
                    throw new InvalidDataException("Unknown action type: " + type);
            }
        }
    }
}
