using System;
using System.IO;

namespace CommunityInstaller.Analytics
{
    public class TrackingIdCreator
    {
        public string Create() => Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Keeps one anonymous user id on disk, made once; the rollout group of a user depends on it
    /// staying the same.
    /// </summary>
    public class TrackingSettings
    {
        private readonly TrackingIdCreator _idCreator;

        private static string IdFile => Path.Combine(Path.GetDirectoryName(Paths.SettingsJson), ".trackid");

        public TrackingSettings(TrackingIdCreator idCreator)
        {
            _idCreator = idCreator;
        }

        public string UserId
        {
            get
            {
                if (File.Exists(IdFile))
                    return File.ReadAllText(IdFile).Trim();
                var id = _idCreator.Create();
                Directory.CreateDirectory(Path.GetDirectoryName(IdFile));
                File.WriteAllText(IdFile, id);
                return id;
            }
        }
    }
}
