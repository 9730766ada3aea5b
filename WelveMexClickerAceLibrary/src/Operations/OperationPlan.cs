using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using WelveMex.ClickerAce.Library.Exceptions;
using WelveMex.Common;
using WelveMex.Logging;
using WelveMex.ClickerAce.Plugin;

namespace WelveMex.ClickerAce.Library.Operations
{
    [DataContract(Namespace = "")]
    [KnownType(typeof(OperateGroupInfo))]
    [KnownType(typeof(OperateInfo))]
    public class OperationPlan : INotifyPropertyChanged, IExtensibleDataObject
    {
        #region Fields

        private string _planFilePath;

        private OperateGroupInfo _route;

        private bool _isServicePlan;

        private List<KeyValuePair<IPlugin, PluginVersion>> _usingPluginList;

        #endregion
        #region Constructor

        private OperationPlan()
        {
            Initialize();
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext sc)
        {
            Initialize();
        }

        #endregion
        #region Properties

        public string Title => Path.GetFileNameWithoutExtension(PlanFilePath) ?? "New";
        
        public string PlanFilePath
        {
            get { return _planFilePath; }
            internal set
            {
                SetProperty(ref _planFilePath, value, () =>
                {
                    RaisePropertyChanged(nameof(Title));
                });
            }
        }

        [DataMember]
        public OperateGroupInfo Route
        {
            get { return _route ?? (Route = new OperateGroupInfo(this, null, null, GroupType.Route)); }
            private set { SetProperty(ref _route, value); }
        }

        [DataMember]
        public bool IsReadOnly { get; private set; }

        [DataMember(EmitDefaultValue = false)]
        public bool IsServicePlan
        {
            get { return _isServicePlan; }
            set { SetProperty(ref _isServicePlan, value); }
        }

        #endregion
        #region Using Plugin List

        [DataMember(EmitDefaultValue = false)]
        private string UsingPluginListValue
        {
            // use String format replace KeyValuePair<string, PluginVersion> dectionary
            get
            {
                IEnumerable<string[]> pluginVers = UsingPluginList.Select(p => new string[] { p.Key.UniqueName, p.Value.ToString() });
                return OsUtils.SerializeJson(pluginVers);
            }
            set
            {
                if (value == null) return;

                IEnumerable<string[]> pluginVers = value != null ? OsUtils.DeserializeJson<IEnumerable<string[]>>(value) : null;
                UsingPluginList = pluginVers.Select(v => new KeyValuePair<IPlugin, PluginVersion>(PluginManager.Instance.GetPlugin(v[0]) ?? PluginManager.Instance.GetPlugin("Builtin.UnsupportedPlugin"), new PluginVersion(v[1]))).ToList();
            }
        }

        public List<KeyValuePair<IPlugin, PluginVersion>> UsingPluginList
        {
            get { return _usingPluginList; }
            set { _usingPluginList = value; }
        }

        #endregion

        private void Initialize()
        {
            // 完成每個 OperateInfo 的儲存
            var scan = new Stack<OperateGroupInfo>();
            scan.Push(Route);
            do
            {
                foreach (var itm in scan.Pop().Children)
                {
                    if (itm is OperateGroupInfo g) scan.Push(g);
                    itm.Save();
                }
            } while (scan.Any());

            Route.Save();
        }

        public bool SaveAs(string filePath, bool isForceReadOnly = false)
        {
            if (filePath.IsEmpty()) return false;

            // List of the use plugin
            UsingPluginList = Route.Children
                .SelectMany(c => c is OperateGroupInfo g ? g.Children.ToArray() : new OperateInfo[] { c })
                .Select(c => c.Plugin).Distinct().Where(p => p != null)
                .Select(p => new KeyValuePair<IPlugin, PluginVersion>(p, p.Version))
                .ToList();

            bool isReadOnly = IsReadOnly;
            try
            {
                if (isForceReadOnly && !isReadOnly)
                {
                    IsReadOnly = true;
                }

                if (!OutputTo(filePath)) return false;
                PlanFilePath = filePath;
                return true;
            }
            catch (Exception ex)
            {
                OsLogger.Error(ex);
                return false;
            }
            finally
            {
                if (isReadOnly != IsReadOnly) IsReadOnly = isReadOnly;
            }
        }

        private bool OutputTo(string filePath)
        {
            try
            {
                string json = this.Serialize();
                using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                using (var zs = new GZipStream(fs, CompressionMode.Compress))
                using (var sw = new StreamWriter(zs, OsSettings.Encoding))
                    sw.Write(json);
                return true;
            }
            catch (Exception ex)
            {
                OsLogger.Error(ex);
                return false;
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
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
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            var oldValue = storage;
            storage = value;
            onChanged?.Invoke(oldValue, storage);
            RaisePropertyChanged(propertyName);
            return true;
        }

        #endregion

        public ExtensionDataObject ExtensionData { get; set; }

        public override string ToString()
        {
            return $"{GetType().Name} - {Title}({GetHashCode()})";
        }
    }
}
