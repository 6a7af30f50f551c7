/*
 * Lists the processes that hold files and records which button closed the window.
 */
using System.Collections.Generic;
using System.Windows;

namespace CommunityInstaller
{
    /// <summary>
    /// Interaction logic for LockingProcessesDialog.xaml
    /// </summary>
    public partial class LockingProcessesDialog : Window
    {
        /// <summary>
        /// Cancel is the default, so closing the window any way other than the Kill or Refresh
        /// buttons yields Cancel.
        /// </summary>
        public KillLockingProcessesAction.PromptForActionResult Result { get; private set; } = KillLockingProcessesAction.PromptForActionResult.Cancel;

        public LockingProcessesDialog(List<ResourceManager.RMProcessInfo> processes)
        {
            InitializeComponent();
            // The list binds directly to the process entries it was given.
            appList.ItemsSource = processes;
        }

        void OnKill(object sender, RoutedEventArgs e)
        {
            Result = KillLockingProcessesAction.PromptForActionResult.Kill;
            Close();
        }
        
        void OnRefresh(object sender, RoutedEventArgs e)
        {
            Result = KillLockingProcessesAction.PromptForActionResult.Refresh;
            Close();
        }
    }
}
