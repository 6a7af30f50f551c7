using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Json;

namespace CommunityInstaller
{
    /// <summary>
    /// Writes one value into the app's settings.json; UndoAsync removes it.
    /// </summary>
    class SettingsUpdateAction : IStep
    {
        public ILog Log { get; set; }
        public string Description { get; private set; }
        public bool IsOptional { get; private set; }
        public bool Enabled { get; set; } = true;
        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }
        public Analytics.IAnalytics Analytics { get; set; }
        public WindowsOSVersionPredicate OSCondition { get; private set; }
        public string Name { get; private set; }
        public IJsonValue Value { get; private set; }

        internal static SettingsUpdateAction FromJson(JsonObject jobj)
        {
            return new SettingsUpdateAction
            {
                Name = jobj.GetNamedString("name"),
                Value = jobj.GetNamedValue("value"),
                Description = jobj.GetNamedString("description", ""),
                IsOptional = jobj.GetNamedBoolean("optional", false),
                OSCondition = WindowsOSVersionPredicate.ParseOrNull(jobj.GetNamedString("osCondition", string.Empty))
            };
        }

        public Task DoAsync(CancellationToken cancelToken)
        {
            UpdateSettings(json => json.SetNamedValue(Name, Value));
            return Task.CompletedTask;
        }

        public Task UndoAsync()
        {
            if (File.Exists(Paths.SettingsJson))
                UpdateSettings(json => json.Remove(Name));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads settings.json (an empty object when there is none), changes it and writes it back.
        /// </summary>
        internal static void UpdateSettings(Action<JsonObject> change)
        {
            var path = Paths.SettingsJson;
            var json = File.Exists(path) ? JsonObject.Parse(File.ReadAllText(path)) : new JsonObject();
            change(json);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json.Stringify());
        }
    }
}
