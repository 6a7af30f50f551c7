namespace CommunityInstaller
{
    public class Wizard : IWizardVisualStateCallback
    {
        public void SetStateMachine(IWizardStateMachine stateMachine) => throw new System.NotImplementedException();
        public int Start() => throw new System.NotImplementedException();
        public void SetPromptOptions(System.Collections.Generic.IList<PromptOption> options) => throw new System.NotImplementedException();
        public void SetProgressState(WizardProgress progress) => throw new System.NotImplementedException();
        public void Hide() => throw new System.NotImplementedException();
        public void CloseWithoutConfirm() => throw new System.NotImplementedException();
        public bool AskForConfirmation(string message, string title) => throw new System.NotImplementedException();
        public void SetSuccessMessage(string version, string message) => throw new System.NotImplementedException();
        public void SetFailureMessage(string version, string message, string details) => throw new System.NotImplementedException();
        public void ShowMessage(string message, string title, bool wait) => throw new System.NotImplementedException();
    }
}
