using System.Threading;
using System.Threading.Tasks;

namespace CommunityInstaller
{
    /// <summary>
    /// One step of an install: done in order, undone in reverse on failure or uninstall.
    /// </summary>
    public interface IStep
    {
        ILog Log { get; set; }
        string BasePath { get; set; }
        UninstallInfo Info { get; set; }
        Analytics.IAnalytics Analytics { get; set; }
        bool Enabled { get; set; }
        string Description { get; }
        bool IsOptional { get; }

        /// <summary>
        /// The step is left out of a manifest read on a Windows version that doesn't match; null
        /// matches all.
        /// </summary>
        WindowsOSVersionPredicate OSCondition { get; }
        Task DoAsync(CancellationToken cancelToken);
        Task UndoAsync();
    }
}
