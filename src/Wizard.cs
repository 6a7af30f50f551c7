using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CommunityInstaller
{
    /// <summary>
    /// The WPF wizard: runs a state machine while WizardWindow shows its progress, prompts and
    /// outcome. A plain class, with no WPF type in its fields or signatures: CommandResolver makes
    /// one for every command, and only the methods that run in GUI mode load WPF.
    /// </summary>
    public class Wizard : IWizardVisualStateCallback
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly WizardViewModel _viewModel;
        private IWizardStateMachine _stateMachine;

        public Wizard()
        {
            _viewModel = new WizardViewModel(() => _stateMachine.OnOptionsSelected(), Cancel);
        }

        public void SetStateMachine(IWizardStateMachine stateMachine) => _stateMachine = stateMachine;

        /// <summary>
        /// Shows the window and runs the state machine off the window's thread until both have
        /// ended; returns the state machine's code.
        /// </summary>
        public int Start()
        {
            _stateMachine.Initialize(this);
            Task<int> run = null;
            var app = new Application();
            var window = new WizardWindow(_viewModel) { Title = _stateMachine.Title };
            window.ContentRendered += (sender, e) => run = RunAsync();
            app.Run(window);
            return run.Result;
        }

        private async Task<int> RunAsync()
        {
            try
            {
                return await Task.Run(() => _stateMachine.ProcessAsync(_cts.Token)).ConfigureAwait(false);
            }
            finally
            {
                _viewModel.IsFinished = true;
            }
        }

        private void Cancel()
        {
            _cts.Cancel();
            // Releases a run that waits for the prompt options.
            _stateMachine.OnOptionsSelected();
        }

        public void SetPromptOptions(IList<PromptOption> options) => _viewModel.Options = options;

        public void SetProgressState(WizardProgress progress) => _viewModel.Progress = progress;

        public void SetSuccessMessage(string version, string message) => ShowOutcome(version, message, "");

        public void SetFailureMessage(string version, string message, string details) => ShowOutcome(version, message, details);

        private void ShowOutcome(string version, string message, string details)
        {
            _viewModel.Version = version;
            _viewModel.Message = message;
            _viewModel.Details = details;
        }

        public void Hide() => OnWindowThread(() => Application.Current.MainWindow.Hide());

        public void CloseWithoutConfirm()
        {
            _viewModel.IsFinished = true;
            OnWindowThread(() => Application.Current.MainWindow.Close());
        }

        public bool AskForConfirmation(string message, string title)
        {
            var confirmed = false;
            OnWindowThread(() => confirmed = MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
            return confirmed;
        }

        public void ShowMessage(string message, string title, bool wait)
        {
            Action show = () => MessageBox.Show(message, title);
            if (wait)
                OnWindowThread(show);
            else
                Application.Current.Dispatcher.BeginInvoke(show);
        }

        /// <summary>
        /// Once the window has closed, nothing runs.
        /// </summary>
        private static void OnWindowThread(Action action) => Application.Current.Dispatcher.Invoke(action);
    }
}
