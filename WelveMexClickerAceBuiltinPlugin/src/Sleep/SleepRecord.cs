using System;
using System.Runtime.Serialization;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;

namespace WelveMex.ClickerAce.Builtin.Plugin.Sleep
{
    [DataContract]
    public class SleepRecord : PluginRecordBase<SleepPlugin>, IWaitablePluginRecord
    {
        /// <summary>
        /// A zero wait is left out when saved and reads back as zero.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public TimeSpan WaitTime { get; set; }
    }
}
