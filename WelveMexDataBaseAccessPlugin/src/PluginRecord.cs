/*
 * Holds the saved settings of one query step: the name of the connection variable, the SQL text,
 * the timeout and the unlimited flag. Each property raises change notification through
 * SetProperty.
 */
using System.Data.Common;
using System.Runtime.Serialization;
using WelveMex.ClickerAce.Plugin;
using WelveMex.Wpf.Framework.ViewModels;
using Reactive.Bindings;

namespace WelveMex.DataBaseAccessPlugin
{
    [DataContract]
    public class PluginRecord : PluginRecordBase<Plugin>
    {
        private string _dbDefinition;

        [DataMember]
        public string DbDefinision
        {
            get => _dbDefinition;
            set => SetProperty(ref _dbDefinition, value);
        }

        private string _sqlText;

        [DataMember]
        public string SqlText
        {
            get => _sqlText;
            set => SetProperty(ref _sqlText, value);
        }

        /// <summary>
        /// When TimeoutUnlimited is false, Plugin.Action uses this value as CommandTimeout, which
        /// is measured in seconds.
        /// </summary>
        private int _sqlTimeout;

        [DataMember]
        public int SqlTimeout
        {
            get => _sqlTimeout;
            set => SetProperty(ref _sqlTimeout, value);
        }

        private bool _timeoutUnlimited;

        /// <summary>
        /// With EmitDefaultValue false, a false flag is left out of the serialized data, and a
        /// record without it reads back as false, meaning a limited timeout.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool TimeoutUnlimited
        {
            get => _timeoutUnlimited;
            set => SetProperty(ref _timeoutUnlimited, value);
        }
    }
}
