/*
 * Holds one channel's short and long names, formatted description, address and MSI-preference
 * flag.
 */
using System.Windows.Documents;

namespace CommunityInstaller
{
    public class ChannelDefinitionViewModel
    {
        public string Name { get; set; }
        public string LongName { get; set; }
        public FlowDocument Description { get; set; }
        public string Url { get; set; }
        public bool PreferMsi { get; set; }
    }
}
