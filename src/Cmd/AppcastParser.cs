/*
 * Parses an RSS appcast with Sparkle extensions and picks which release item to offer, then
 * exposes that item's version, date, OS requirement and download data. The constructor always
 * starts from the first item. When a second item exists and no forced update was requested, it
 * reads that second item's visibility and asks InRolloutGroup whether this user should get it
 * instead. The chosen item and its enclosure are fixed for the life of the object. Installer then
 * prefers a delta enclosure for the installed version and falls back to the full enclosure.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace CommunityInstaller.Cmd
{
    public class AppcastParser
    {
        private const string SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private const string DockerNamespace = "http://www.docker.com/docker-for-windows";

        private readonly ILog _log;
        private readonly XElement _channel;
        private readonly XElement _item;
        private readonly XElement _enclosure;
        private readonly string _userId;
        private readonly bool _acceptCanaryUpdate;
        private readonly bool _isPayingUser;
        private readonly string _installedDisplayVersion;
        /// <summary>
        /// These read Sparkle-namespace attributes of the chosen full enclosure, or elements of the
        /// chosen item, and are null when the appcast lacks them.
        /// </summary>
        public string Version => _enclosure?.Attribute(XName.Get("version", SparkleNamespace))?.Value;
        public string ShortVersionString => _enclosure?.Attribute(XName.Get("shortVersionString", SparkleNamespace))?.Value;
        public string MinimumSystemVersion => _item?.Element(XName.Get("minimumSystemVersion", SparkleNamespace))?.Value;
        public string PubDate => _item?.Element(XName.Get("pubDate"))?.Value;

        public AppcastParser(ILog log, string xml, string installedDisplayVersion, bool acceptCanaryUpdate, bool isPayingUser, bool? forceUpdate, string userId)
        {
            _log = log;
            _installedDisplayVersion = installedDisplayVersion;
            _acceptCanaryUpdate = acceptCanaryUpdate;
            _isPayingUser = isPayingUser;
            _userId = userId;

            var doc = XDocument.Parse(xml);
            _channel = doc.Element("rss")?.Element("channel");
            var items = _channel?.Elements("item");
            if (items != null && items.Count() > 0)
            {
                _item = items.ElementAt(0);
                // The rollout check needs at least two items and a null forceUpdate. A forced true
                // or false always keeps the first item.
                if (items.Count() > 1 && forceUpdate == null)
                {
                    // The first item's display version seeds the rollout hash below, so a user's
                    // group is tied to that release.
                    var latestDisplayVersion = _item?.Element("enclosure")?.Attribute(XName.Get("shortVersionString", SparkleNamespace))?.Value;
                    var nextItem = items.ElementAt(1);
                    var visibilityString = nextItem?.Element("visibility")?.Value;
                    // A missing or non-numeric visibility counts as 100, and InRolloutGroup puts
                    // everyone in at that value.
                    int visibility = int.TryParse(visibilityString, out visibility) ? visibility : 100;
                    if (InRolloutGroup(latestDisplayVersion, visibility))
                    {
                        _log.LogOut($"Updater in rollout group with visibility {visibility}");
                        _item = nextItem;
                    }
                    else
                    {
                        _log.LogOut("Updater not in rollout group");
                    }
                }
            }
            _enclosure = _item?.Element("enclosure");
        }

        /// <summary>
        /// The checks run in a fixed order. Canary users are always in, and a visibility of 100 or
        /// more lets everyone in. Paying users are out below that. A user whose installed display
        /// version is newer than the released one is in. Everyone else goes by the hash.
        /// </summary>
        private bool InRolloutGroup(string releasedDisplayVersion, int rolloutVisibility)
        {
            if (_acceptCanaryUpdate)
                return true;
            if (rolloutVisibility >= 100)
                return true;
            if (_isPayingUser)
                return false;
            // If either string does not parse as a Version, the failure is swallowed and the
            // decision falls through to the hash.
            try
            {
                Version v1 = new Version(_installedDisplayVersion);
                Version v2 = new Version(releasedDisplayVersion);
                if (v1 > v2)
                {
                    // If you have a user that uses the beta and have to move to the stable version, we do not want to restore the experimental channel.
                    // We want to update directly to the final version on the stable channel.
                    return true;
                }
            } catch {}

            // Compute a rollout group number for current user based on Installer version and his userid
            var crc32 = new Crc32();
            var message = Encoding.ASCII.GetBytes(releasedDisplayVersion + _userId);
            // The same version and user id always give the same group. For example, with
            // visibility 30, a user is in only when this value is 0 through 29.
            var group = crc32.Get(message) % 100;
            return group < rolloutVisibility;
        }

        /// <summary>
        /// Returns the download URL and byte length for an update from the given installed version.
        /// The length is 0 when the enclosure has none.
        /// </summary>
        public (string, long) Installer(string fromVersion)
        {
            var enclosure = Enclosure(fromVersion);
            return (Url(enclosure), Length(enclosure));
        }

        private XElement Enclosure(string fromVersion)
        {
            var enclosures = _item?.Element(XName.Get("deltas", SparkleNamespace))?.Elements("enclosure");
            // A delta applies only when its deltaFrom attribute is exactly equal to the installed
            // version string. Otherwise the full enclosure is used.
            var delta = enclosures?.SingleOrDefault(x => x.Attribute(XName.Get("deltaFrom", SparkleNamespace)).Value == fromVersion);
            return delta ?? _enclosure;
        }

        /// <summary>
        /// Always the full, non-delta installer. It is passed on as the fallback when a delta
        /// download is used.
        /// </summary>
        public string FullInstallerUrl => Url(_enclosure);

        /// <summary>
        /// A url attribute in the Docker namespace wins over the plain url attribute.
        /// </summary>
        static string Url(XElement element) => element?.Attribute(XName.Get("url", DockerNamespace))?.Value ?? element?.Attribute("url")?.Value;
        /// <summary>
        /// A missing length attribute gives 0. Text that is present but not numeric makes the
        /// explicit conversion throw.
        /// </summary>
        static long Length(XElement element) => (long?)element?.Attribute("length") ?? 0L;
    }
}
