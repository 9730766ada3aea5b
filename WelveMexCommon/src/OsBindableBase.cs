using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelveMex.Common
{
    /// <summary>
    /// INotifyPropertyChanged base for the common layer (the Library's ModelBase plays the same role above it).
    /// </summary>
    public abstract class OsBindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<TARG>(ref TARG storage, TARG value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<TARG>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }
}
