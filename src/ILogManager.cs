namespace CommunityInstaller
{
    public interface ILog
    {
        void LogOut(string message);
        void LogError(string message);
    }

    public interface ILogManager
    {
        ILog GetLogger(string sourceName);

        /// <summary>
        /// The file the logs go to, or null when none.
        /// </summary>
        string OutFile { get; }
    }
}
