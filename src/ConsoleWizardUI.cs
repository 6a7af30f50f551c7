/*
 * Presents the wizard on the console without asking anything: prompts, option choices and
 * confirmations are all answered at once, so the state machine runs straight through. Start hands
 * this object to the state machine and blocks on ProcessAsync. Progress objects report through
 * PropertyChanged and are printed as green lines whose percentage is rewritten in place.
 * SetStateMachine must be called before Start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace CommunityInstaller
{
    public class ConsoleWizardUI : IWizardVisualStateCallback
    {
        private IWizardStateMachine _stateMachine;
        private WizardProgress _progress;
        private string _currentProgressString;
        /// <summary>
        /// Cursor row just after the last progress line written; a percent update overwrites that
        /// line only while the cursor is still on this row.
        /// </summary>
        private int _consoleLineAtLastProgress;
        private Action _closeAction = () => { };
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public ConsoleWizardUI() { }
        public void SetStateMachine(IWizardStateMachine stateMachine) => _stateMachine = stateMachine;

        public void SetPromptOptions(IList<PromptOption> options)
        {
            // For console case, we just continue onto the next state when options have been selected in UI
            _stateMachine.OnOptionsSelected();
        }

        public void SetProgressState(WizardProgress progress)
        {
            // The old progress object is unsubscribed before the new one is attached, so only the
            // current one drives output.
            DetachProgress(_progress);
            AttachProgress(progress);
        }

        private void AttachProgress(WizardProgress progress)
        {
            // The field is replaced even with null, and in that case nothing is printed or
            // subscribed.
            _progress = progress;

            if (progress == null)
                return;

            // Update progress area if moving onto a new progress
            if (_currentProgressString != progress.SubText)
            {
                try
                {
                    // Console writes here and below are wrapped in empty catches, so a console
                    // failure never interrupts the wizard.
                    _currentProgressString = progress.SubText;
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine($"{_currentProgressString} {_progress.ProgressPercent:0}%");
                    Console.ResetColor();
                    _consoleLineAtLastProgress = Console.CursorTop;
                }
                catch
                {
                }

            }

            _progress.PropertyChanged += OnProgressPropertyChanged;
        }

        private void OnProgressPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // Update progress area
                if (e.PropertyName == nameof(WizardProgress.SubText))
                {
                    if (_currentProgressString != _progress.SubText)
                    {
                        _currentProgressString = _progress.SubText;
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine($"{_currentProgressString} {_progress.ProgressPercent:0}%");
                        Console.ResetColor();
                        _consoleLineAtLastProgress = Console.CursorTop;
                    }
                }
                else if (e.PropertyName == nameof(WizardProgress.ProgressPercent))
                {
                    // Check if we're rewriting the previous line (in case of subsequent progress events)
                    if (Console.CursorTop == _consoleLineAtLastProgress)
                    {
                        // Write progress to the current line
                        Console.SetCursorPosition(0, Console.CursorTop - 1);
                    }

                    // Suppose Unpacking 10% was printed and the cursor was left on row 6. A new
                    // percent event with the cursor still on row 6 moves up to row 5 and prints
                    // Unpacking 20% over the old line. Any other output in between moves the
                    // cursor, so a fresh line is printed instead.
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine($"{_currentProgressString} {_progress.ProgressPercent:0}%");
                    Console.ResetColor();
                    _consoleLineAtLastProgress = Console.CursorTop;
                }
            }
            catch
            {
            }
        }

        private void DetachProgress(WizardProgress progress)
        {
            if (progress != null)
                progress.PropertyChanged -= OnProgressPropertyChanged;
        }

        public void SetDoneMessage(string message)
        {
            Console.ForegroundColor = ConsoleColor.DarkGreen;
            Console.WriteLine(message);
            Console.ResetColor();
        }

        public void OnClose(Action closeAction)
        {
            _closeAction = closeAction;
        }

        public void Hide() { }

        public void CloseWithoutConfirm()
        {
            // Cancels the token passed to ProcessAsync and lets the state machine step past any
            // waiting prompt. It then runs the close action, which is a no-op unless OnClose set
            // one.
            _cts.Cancel();
            _stateMachine.OnOptionsSelected();
            _closeAction?.Invoke();
        }

        /// <summary>
        /// Confirmations are answered yes without showing anything.
        /// </summary>
        public bool AskForConfirmation(string message, string title) => true;
        public int Start()
        {
            _stateMachine.Initialize(this);
            // Blocks until the state machine finishes and returns its integer result; a failure
            // surfaces wrapped in an AggregateException.
            return _stateMachine.ProcessAsync(_cts.Token).Result;
        }

        public void SetSuccessMessage(string version, string message)
        {
            Console.ForegroundColor = ConsoleColor.DarkGreen;
            Console.WriteLine(message);
            Console.ResetColor();
        }

        public void SetFailureMessage(string version, string message, string details)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(message);
            Console.WriteLine(details);
            Console.ResetColor();
        }

        /// <summary>
        /// The wait flag is ignored, and the title and message are printed on separate lines.
        /// </summary>
        public void ShowMessage(string message, string title, bool wait)
        {
            Console.WriteLine(title);
            Console.WriteLine(message);
        }
    }
}
