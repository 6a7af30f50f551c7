namespace CommunityInstaller
{
    public class WizardProgress : BindableBase
    {
        private string _version;
        private string _mainText;
        private string _subText;
        private double _progressPercent;
        private bool _isIndeterminate;

        public string Version
        {
            get => _version;
            set { _version = value; OnPropertyChanged(); }
        }

        public string MainText
        {
            get => _mainText;
            set { _mainText = value; OnPropertyChanged(); }
        }

        public string SubText
        {
            get => _subText;
            set { _subText = value; OnPropertyChanged(); }
        }

        public double ProgressPercent
        {
            get => _progressPercent;
            set { _progressPercent = value; OnPropertyChanged(); }
        }

        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            set { _isIndeterminate = value; OnPropertyChanged(); }
        }
    }
}
