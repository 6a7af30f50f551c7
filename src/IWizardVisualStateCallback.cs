using System.Collections.Generic;

namespace CommunityInstaller
{
    /// <summary>
    /// What a workflow shows: the WPF wizard or, with --quiet, the console.
    /// </summary>
    public interface IWizardVisualStateCallback
    {
        void SetStateMachine(IWizardStateMachine stateMachine);

        /// <summary>
        /// Runs the state machine to its end and returns its exit code.
        /// </summary>
        int Start();
        void SetPromptOptions(IList<PromptOption> options);
        void SetProgressState(WizardProgress progress);
        void Hide();
        void CloseWithoutConfirm();
        bool AskForConfirmation(string message, string title);
        void SetSuccessMessage(string version, string message);
        void SetFailureMessage(string version, string message, string details);
        void ShowMessage(string message, string title, bool wait);
    }
}
