using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CommunityInstaller
{
    /// <summary>
    ///     Provides support for helping the user select their channel.
    /// </summary>
    public interface IChannelHelper
    {
        /// <summary>
        ///     Reads the update feed of the given channel and hands the
        ///     package it offers to the state machine.
        /// </summary>
        /// <returns>true iff the feed could be read and a package was selected</returns>
        Task<bool> StartInstallPackageAsync(string channelUrl, bool preferMsi, IWizardStateMachine stateMachine);
    }

    /// <summary>
    ///     Provides support for helping the user select their channel.
    /// </summary>
    public class ChannelHelper : IChannelHelper
    {
        public async Task<bool> StartInstallPackageAsync(
            string channelUrl,
            bool preferMsi,
            IWizardStateMachine stateMachine)
        {
            // Any failure, whether network, malformed XML or a missing element or attribute,
            // yields false and leaves the state machine untouched.
            try
            {
                using (var client = new HttpClient())
                {
                    var whatsNewPage = await client.GetStringAsync(channelUrl);

                    var xml = XDocument.Parse(whatsNewPage);

                    // Only the first item of the feed is read, so the feed must list the newest
                    // release first.
                    var elem =
                        xml.Element("rss")
                            .Element("channel")
                            .Element("item");

                    var elem2 = elem.Element("enclosure");

                    // The namespaced url attribute names the exe package, while the plain url
                    // attribute names the msi.
                    var exeUrl = elem2.Attribute(XName.Get("url", "http://www.docker.com/docker-for-windows"))?.Value;

                    var msiUrl = elem2.Attribute("url")?.Value;

                    // Unlike the package URLs, both version attributes are required; if either is
                    // absent, Value throws and the method returns false.
                    var version =
                        elem2.Attribute(XName.Get("version", "http://www.andymatuschak.org/xml-namespaces/sparkle"))
                            .Value;

                    var displayVersion = elem2.Attribute(XName
                            .Get("shortVersionString", "http://www.andymatuschak.org/xml-namespaces/sparkle"))
                        .Value;

                    // The msi is used when preferred or when the feed offers no exe, so
                    // selectedPackageUrl can still be null if neither attribute exists.
                    var selectedPackageUrl = preferMsi || string.IsNullOrEmpty(exeUrl) ? msiUrl : exeUrl;

                    stateMachine.OnPackageSelected(selectedPackageUrl, version, displayVersion, true);

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
