using System.Threading;
using System.Threading.Tasks;

namespace CommunityInstaller
{
    public interface IWizardStateMachine
    {
        string Title { get; }
        void Initialize(IWizardVisualStateCallback callback);

        /// <summary>
        /// Called once the user has chosen among the prompt options.
        /// </summary>
        void OnOptionsSelected();
        Task<int> ProcessAsync(CancellationToken cancelToken);
    }
}
