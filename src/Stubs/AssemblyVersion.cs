/*
 * Describes the running assembly's version: the public constructor reads Major, Minor and Build
 * from the assembly name, exposes its Revision as BuildNumber, takes Informational from
 * AssemblyInformationalVersionAttribute and attaches an OsVersion.
 */
using System;
using System.Reflection;

namespace CommunityInstaller.Stubs
{
    public class AssemblyVersion : IVersion
    {
        public AssemblyVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;

            this.Major = version.Major;

            this.Minor = version.Minor;

            this.Build = version.Build;

            this.BuildNumber = version.Revision;

            this.Informational = (Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(),
                typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute)
                ?.InformationalVersion;

            this.OsVersion = new OsVersion();
        }

        /// <summary>
        /// Takes the values directly and leaves OsVersion null.
        /// </summary>
        internal AssemblyVersion(int major, int minor, int build, string information, int buildNumber)
        {
            this.Major = major;

            this.Minor = minor;

            this.Build = build;

            this.BuildNumber = buildNumber;

            this.Informational = information;
        }

        public int Major { get; }

        public int Minor { get; }

        public int Build { get; }

        public int BuildNumber { get; }

        public string Informational { get; }

        public OsVersion OsVersion { get; }

        public override string ToString()
        {
            // E.g. Informational "1.4.0-beta" with BuildNumber 57 gives "1.4.0-beta (57)"; without
            // the attribute, Informational is null and only " (57)" remains.
            return $"{this.Informational} ({this.BuildNumber})";
        }
    }
}
