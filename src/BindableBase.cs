/*
 * Base for bindable objects: OnPropertyChanged raises PropertyChanged, and CallerMemberName
 * supplies the calling property's name when none is passed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CommunityInstaller
{
    public class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
