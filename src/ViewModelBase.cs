/*
 * Base for view models: OnPropertyChanged raises PropertyChanged, using the calling member's name
 * when none is given.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalvaVo
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
