using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelveMex.ClickerAce.Library.Commons
{
    public abstract class ModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<TARG>(ref TARG storage, TARG value, [CallerMemberName] string propertyName = null)
        {
            return SetProperty(ref storage, value, (System.Action<TARG, TARG>)null, propertyName);
        }

        protected bool SetProperty<TARG>(ref TARG storage, TARG value, System.Action onChanged, [CallerMemberName] string propertyName = null)
        {
            return SetProperty(ref storage, value, (f, t) => onChanged(), propertyName);
        }

        protected bool SetProperty<TARG>(ref TARG storage, TARG value, System.Action<TARG> onChanged, [CallerMemberName] string propertyName = null)
        {
            return SetProperty(ref storage, value, (f, t) => onChanged(t), propertyName);
        }

        protected bool SetProperty<TARG>(ref TARG storage, TARG value, System.Action<TARG, TARG> onChanged, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<TARG>.Default.Equals(storage, value)) return false;
            var oldValue = storage;
            storage = value;
            onChanged?.Invoke(oldValue, storage);
            RaisePropertyChanged(propertyName);
            return true;
        }
    }
}
