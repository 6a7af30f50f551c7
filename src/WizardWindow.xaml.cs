using System.ComponentModel;
using System.Windows;

namespace CommunityInstaller
{
    /// <summary>
    /// Interaction logic for WizardWindow.xaml
    /// </summary>
    public partial class WizardWindow : Window
    {
        private readonly WizardViewModel _viewModel;

        public WizardWindow(WizardViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
        }

        void OnOptionsSelected(object sender, RoutedEventArgs e) => _viewModel.SelectOptions();

        void OnClose(object sender, RoutedEventArgs e) => Close();

        void OnClosing(object sender, CancelEventArgs e) => e.Cancel = !_viewModel.TryClose();
    }
}
