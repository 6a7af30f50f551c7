/*
 * Creates a local machine group with a name and description as one installer step, leaving an
 * existing group untouched. FromJson reads the settings and DoAsync does the directory work on the
 * thread pool. UndoAsync does nothing, so the group remains after undo.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Json;

namespace CommunityInstaller
{
    public class CreateGroupAction : IStep
    {
        public ILog Log { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public bool IsOptional { get; set; }

        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }
        public Analytics.IAnalytics Analytics { get; set; }

        public string GroupName { get; set; }
        public string GroupDescription { get; set; }

        public WindowsOSVersionPredicate OSCondition { get; private set; }

        public async Task DoAsync(CancellationToken cancelToken)
        {
            await Task.Run(() =>
            {
                using (var pc = new PrincipalContext(ContextType.Machine))
                {
                    // check that the group doesn't already exist
                    using var g = GroupPrincipal.FindByIdentity(pc, GroupName);
                    // If a group with that name is found, the step ends early and that group's
                    // description is not updated.
                    if (g != null)
                    {
                        return;
                    }

                    // create group if it doesn't exist
                    using (var gp = new GroupPrincipal(pc))
                    {
                        gp.Name = GroupName;
                        gp.Description = GroupDescription;
                        // Save writes the new group to the local machine's account store.
                        gp.Save();
                    }
                }
            });
        }
        static readonly Task _done = Task.FromResult(true);
        public Task UndoAsync()
        {
            return _done;
        }

        internal static CreateGroupAction FromJson(JsonObject jobj)
        {
            var result = new CreateGroupAction();

            result.GroupName = jobj.GetNamedString("groupName");
            // groupDescription falls back to groupName, so {"groupName":"g"} gives a description
            // of g; both lookups read groupName, which has no fallback.
            result.GroupDescription = jobj.GetNamedString("groupDescription", jobj.GetNamedString("groupName"));
            result.Description = jobj.GetNamedString("description", "");
            result.IsOptional = jobj.GetNamedBoolean("optional", false);
            result.OSCondition = WindowsOSVersionPredicate.ParseOrNull(jobj.GetNamedString("osCondition", string.Empty));

            return result;
        }
    }
}
