using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows.Media;
using WelveMex.Common;

namespace WelveMex.ClickerAce.Plugin
{
    /// <summary>
    /// Base of the step records, saved as JSON by the plug-in's RecordType.
    /// </summary>
    [DataContract]
    public abstract class PluginRecordBase<TPlugin> : IPluginRecord, ICloneable where TPlugin : IPlugin
    {
        protected PluginRecordBase()
        {
        }

        /// <summary>
        /// The loaded instance of the plug-in.
        /// </summary>
        public TPlugin Plugin => PluginManager.Instance.GetPluginInstance<TPlugin>();

        IPlugin IPluginRecord.Plugin => Plugin;

        private string _flowTitle;
        public virtual string FlowTitle
        {
            get => _flowTitle;
            protected set => SetProperty(ref _flowTitle, value);
        }

        private string _listTitle;
        public virtual string ListTitle
        {
            get => _listTitle;
            protected set => SetProperty(ref _listTitle, value);
        }

        public virtual ImageSource SmallIcon => Plugin?.SmallIcon;
        public virtual ImageSource MiddleIcon => Plugin?.Icon;
        public virtual ImageSource LargeIcon => Plugin?.LargeIcon;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            return SetProperty(ref storage, value, null, propertyName);
        }

        protected bool SetProperty<T>(ref T storage, T value, Action onChanged, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            onChanged?.Invoke();
            RaisePropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// A deep copy made the way the record is saved, so members that are not saved are not copied.
        /// </summary>
        public virtual object Clone()
        {
            return OsUtils.DeserializeJson(GetType(), OsUtils.SerializeJson(GetType(), this));
        }
    }

    [DataContract]
    public abstract class GroupPluginRecordBase<TPlugin> : PluginRecordBase<TPlugin>, IGroupPluginRecord where TPlugin : IGroupPlugin
    {
        public abstract GroupType Type { get; }
    }
}
