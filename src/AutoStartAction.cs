/*
 * Registers an executable to start at user logon by writing a value under the current user's Run
 * registry key, and removes that value on undo. FromJson reads the step's settings. DoAsync and
 * UndoAsync both rebuild the same full path and value name from BasePath and Executable, so
 * BasePath must be set before either runs.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Json;

namespace CommunityInstaller
{
    class AutoStartAction : IStep
    {
        public string Executable { get; }

        public ILog Log { get; set; }
        public string Description { get; }
        public bool IsOptional { get; }

        public bool Enabled { get; set; }

        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }
        public Analytics.IAnalytics Analytics { get; set; }

        public WindowsOSVersionPredicate OSCondition { get; private set; }

        private AutoStartAction(string executable, string description, bool optional, WindowsOSVersionPredicate osPredicate = null)
        {
            Executable = executable;
            Description = description;
            IsOptional = optional;
            // Always enable when created
            Enabled = true;
            OSCondition = osPredicate;
        }

        internal static AutoStartAction FromJson(JsonObject jobj)
        {
            var exe = jobj.GetNamedString("exe");
            var description = jobj.GetNamedString("description", "");
            // Unlike description and osCondition, optional is read without a fallback value.
            var optional = jobj.GetNamedBoolean("optional");
            var predicate = WindowsOSVersionPredicate.ParseOrNull(jobj.GetNamedString("osCondition", string.Empty));
            return new AutoStartAction(exe, description, optional, predicate);
        }

        public Task DoAsync(CancellationToken cancelToken)
        {
            // Forward slashes become backslashes and the path is joined to BasePath; for example,
            // BasePath C:\App with bin/tool.exe gives C:\App\bin\tool.exe, stored under the value
            // name tool.
            var exePath = Path.Combine(BasePath, Executable.Replace('/', '\\'));
            var valueName = Path.GetFileNameWithoutExtension(exePath);

            // CreateSubKey opens the key or creates it, and an existing value of the same name is
            // overwritten.
            using (var runKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"))
            {
                runKey.SetValue(valueName, exePath);
            }

            return _done;
        }
       
        public Task UndoAsync()
        {  
            var exePath = Path.Combine(BasePath, Executable.Replace('/', '\\'));
            var valueName = Path.GetFileNameWithoutExtension(exePath);

            using (var runKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"))
            {
                // Deleting only when the value exists keeps undo from failing if the value was
                // never written or was already removed.
                if (runKey.GetValueNames().Contains(valueName))
                {
                    runKey.DeleteValue(valueName);
                }
            }

            return _done;
        }

        static readonly Task _done = Task.FromResult(false);
    }
}
