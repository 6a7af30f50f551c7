namespace CommunityInstaller.Stubs
{
    public interface IVersion
    {
        int Major { get; }
        int Minor { get; }
        int Build { get; }
        int BuildNumber { get; }
        string Informational { get; }
        OsVersion OsVersion { get; }
    }

    public class OsVersion
    {
    }

    /// <summary>
    /// The installer's own version.
    /// </summary>
    public class Version : AssemblyVersion
    {
    }
}
