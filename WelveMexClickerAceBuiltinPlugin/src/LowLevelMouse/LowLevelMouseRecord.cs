using System;
using System.Drawing;
using System.Runtime.Serialization;
using WelveMex.ClickerAce.Interface.Builtin.Plugin.Recordings;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.WinApi;

namespace WelveMex.ClickerAce.Builtin.Plugin.LowLevelMouse
{
    /// <summary>
    /// One mouse event. A move waits MoveWaitTime (scaled by the mouse run speed), the other
    /// events wait WaitTime.
    /// </summary>
    [DataContract]
    public class LowLevelMouseRecord : PluginRecordBase<LowLevelMousePlugin>, IMouseMovePluginRecord, IRecodableRecord, ICloneable
    {
        public LowLevelMouseRecord()
        {
        }

        [DataMember]
        public Mouse32.MOUSEEVENTF Flags { get; set; }

        /// <summary>
        /// A Point variable that gives the position; null for the fixed position Pt.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string PosVariableName { get; set; }

        [DataMember]
        public Point Pt { get; set; }

        /// <summary>
        /// The wheel delta, or the X button (1 or 2).
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int MouseData { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public TimeSpan WaitTime { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public TimeSpan MoveWaitTime { get; set; }

        /// <summary>
        /// When true, a play saves the screen to ImageFilePath before the event, for the editor to
        /// pick the position on.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool IsCaptureWindow { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ImageFilePath { get; set; }

        /// <summary>
        /// The top-level window under the pointer when the event was recorded.
        /// </summary>
        public nint TopHwnd { get; set; }

        /// <summary>
        /// The process of that window.
        /// </summary>
        public uint ProcessId { get; set; }
    }
}
