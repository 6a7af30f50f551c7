/*
 * Unattended is true only when an argument exactly equals "-Unattended", compared
 * case-sensitively.
 */
using System.Collections.Generic;
using System.Linq;

namespace CommunityInstaller.Stubs
{
    public class CommandLineOptions
    {
        public CommandLineOptions(IReadOnlyCollection<string> args)
        {
            this.Unattended = args.Contains("-Unattended");
        }

        public bool Unattended { get; }
    }
}
