using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using WelveMex.Common;
using WelveMex.ClickerAce.Plugin;

namespace WelveMex.ClickerAce.Library.Operations
{
    [DataContract(IsReference = true)]
    public abstract class OperationStateChange : IOperationStateChange, INotifyPropertyChanged
    {
        #region Fields

        private bool _hasChanged;

        #endregion
        #region Constructor

        protected OperationStateChange()
        {
            Initialize();
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext sc)
        {
            Initialize();
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext sc)
        {
            Save();
        }

        #endregion
        #region Properties

        public virtual bool HasChanged
        {
            get { return _hasChanged; }
            internal set { SetProperty(ref _hasChanged, value); }
        }

        private HashSet<string> ChangedProperty { get; set; }

        private Dictionary<string, object> CachePropertyValues { get; set; }

        #endregion
        #region Methods - 

        private NotifyCollectionChangedEventHandler ValueCollectionChanged(string propertyName)
        {
            return (s, e) => 
            {
                HasChanged = true;
                ChangedProperty.Add(propertyName);
            };
        }

        private void Initialize()
        {
            ChangedProperty = new HashSet<string>();
            CachePropertyValues = GetType().GetProperties()
                .Where(p => OsAttribute.GetPropertyAttribute<ChangeTargetAttribute>(p.Name, GetType(), true) != null)
                .ToDictionary(p => p.Name, p =>
            {
                object value = p.GetValue(this);
                if (value is INotifyCollectionChanged col) col.CollectionChanged += ValueCollectionChanged(p.Name);
                return value;
            });
        }

        public void Save()
        {
            CachePropertyValues.Keys.ToList().ForEach(p => CachePropertyValues[p] = GetType().GetProperty(p).GetValue(this));
            ChangedProperty.Clear();
            HasChanged = false;
        }

        #endregion
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected internal virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            return SetProperty(ref storage, value, (Action<T, T>)null, propertyName);
        }

        protected virtual bool SetProperty<T>(ref T storage, T value, Action onChanged, [CallerMemberName] string propertyName = null)
        {
            return SetProperty(ref storage, value, (f, t) => onChanged(), propertyName);
        }

        protected virtual bool SetProperty<T>(ref T storage, T value, Action<T, T> onChanged, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            var oldValue = storage;
            storage = value;
            onChanged?.Invoke(oldValue, storage);
            RaisePropertyChanged(propertyName);
            if (CachePropertyValues.Keys.Contains(propertyName))
            {
                if (Equals(storage, CachePropertyValues[propertyName])) ChangedProperty.Remove(propertyName);
                else ChangedProperty.Add(propertyName);
                HasChanged = ChangedProperty.Any();
            }
            return true;
        }

        #endregion
    }
}
