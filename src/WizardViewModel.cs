using System;
using System.Collections.Generic;

namespace CommunityInstaller
{
    /// <summary>
    /// What WizardWindow shows: the progress, the prompt options while they are asked for, and the
    /// outcome.
    /// </summary>
    public class WizardViewModel : BindableBase
    {
        private readonly Action _optionsSelected;
        private readonly Action _cancel;
        private WizardProgress _progress;
        private IList<PromptOption> _options;
        private string _version;
        private string _message;
        private string _details;
        private bool _isFinished;

        public WizardViewModel(Action optionsSelected, Action cancel)
        {
            _optionsSelected = optionsSelected;
            _cancel = cancel;
        }

        public WizardProgress Progress
        {
            get => _progress;
            set { _progress = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Null when no option is asked for.
        /// </summary>
        public IList<PromptOption> Options
        {
            get => _options;
            set { _options = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsPrompting)); }
        }

        public bool IsPrompting => _options != null;

        public string Version
        {
            get => _version;
            set { _version = value; OnPropertyChanged(); }
        }

        public string Message
        {
            get => _message;
            set { _message = value; OnPropertyChanged(); }
        }

        public string Details
        {
            get => _details;
            set { _details = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The run has ended, or needs the window no more: it may close without cancelling.
        /// </summary>
        public bool IsFinished
        {
            get => _isFinished;
            set { _isFinished = value; OnPropertyChanged(); }
        }

        public void SelectOptions()
        {
            Options = null;
            _optionsSelected();
        }

        /// <summary>
        /// Closing before the end cancels the run instead; the window stays until it has ended.
        /// </summary>
        public bool TryClose()
        {
            if (!IsFinished)
                _cancel();
            return IsFinished;
        }
    }
}
