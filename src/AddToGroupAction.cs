/*
 * Adds the current Windows user to a named local group as one installer step. It also flags that a
 * logoff is needed when the running session does not yet carry that group. DoAsync binds the group
 * through the WinNT directory provider. AddUserToGroup makes the ADSI Add call and treats an
 * existing membership as success. FromJson builds the step from its JSON settings, and UndoAsync
 * leaves the membership in place.
 */
using System;
using System.DirectoryServices;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Json;

namespace CommunityInstaller
{
    public class AddToGroupAction : IStep
    {
        public ILog Log { get; set; }
        public bool Enabled { get; set; } = true;
        public bool IsOptional { get; set; }

        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }
        public Analytics.IAnalytics Analytics { get; set; }

        public string Description { get; set; }
        public string GroupName { get; set; }
        public WindowsOSVersionPredicate OSCondition { get; private set; }

        public async Task DoAsync(CancellationToken cancelToken)
        {
            // The directory calls are synchronous, so they run on the thread pool; the
            // cancellation token is not observed.
            await Task.Run(() =>
            {
                using var group = new DirectoryEntry($"WinNT://{Environment.MachineName}/{GroupName},group");
                AddUserToGroup(group, WindowsIdentity.GetCurrent().Name);
            });

            // determine if we should logoff
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // if we are _not_ using is the newly added group, then we need to
            // logoff for the added groupt to get picked up. If we are already using
            // the new group, then we skip this step
            if (!principal.IsInRole(Environment.MachineName + '\\' + GroupName))
            {
                InstallSideEffects.MustLogoff = true;
            }

        }

        private void AddUserToGroup(DirectoryEntry group, string username)
        {
            try
            {
                // Add takes the member's ADSI path, and CommitChanges then saves the group entry.
                group.Invoke("Add", UsernameToPath(username));
                group.CommitChanges();
            }
            catch (TargetInvocationException tie) when (tie.InnerException is COMException ce)
            {
                // Code -2147023518 (0x8007089A) in COMException indicates account already a group member
                if (ce.ErrorCode != -2147023518)
                {
                    Log.LogError("Unable to add user to group", tie);
                    // Any error other than already-a-member is logged and rethrown with its
                    // original stack, which fails the step; the already-member code falls through
                    // and the method returns normally.
                    throw;
                }
            }
        }

        private static string UsernameToPath(string username)
        {
            return $"WinNT://{username.Replace('\\', '/')},user";
        }

        static readonly Task _done = Task.FromResult(true);
        public Task UndoAsync()
        {
            // Undo is a no-op: the shared completed task is returned and the user stays in the
            // group.
            return _done;
        }

        internal static AddToGroupAction FromJson(JsonObject jobj)
        {
            var result = new AddToGroupAction();

            // groupName has no fallback, while description defaults to empty, optional to false,
            // and osCondition to an empty string before ParseOrNull.
            result.GroupName = jobj.GetNamedString("groupName");
            result.Description = jobj.GetNamedString("description", "");
            result.IsOptional = jobj.GetNamedBoolean("optional", false);
            result.OSCondition = WindowsOSVersionPredicate.ParseOrNull(jobj.GetNamedString("osCondition", string.Empty));

            return result;
        }
    }
}
