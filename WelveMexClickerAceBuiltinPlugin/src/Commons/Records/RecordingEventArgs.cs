using System;
using WelveMex.ClickerAce.Interface.Builtin.Plugin.Recordings;

namespace WelveMex.ClickerAce.Builtin.Plugin.Commons.Records
{
    /// <summary>
    /// One action a recording plug-in captured.
    /// </summary>
    public class RecordingEventArgs : EventArgs, IRecordingEventArgs
    {
        public RecordingEventArgs(ulong recId, IRecodableRecord recordData)
        {
            RecId = recId;
            RecordData = recordData;
        }

        public ulong RecId { get; }

        public IRecodableRecord RecordData { get; }

        public string GroupCode { get; set; }

        /// <summary>
        /// True leaves out an action on this program's own windows.
        /// </summary>
        public bool ExceptMineProcess { get; set; } = true;
    }
}
