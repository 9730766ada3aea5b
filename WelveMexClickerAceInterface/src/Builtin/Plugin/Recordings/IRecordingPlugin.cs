/*
 * Contract for a recorder with Start and Stop returning bool, an IsRecoding state flag, and a
 * callback that receives IRecordingEventArgs.
 */
using System;

namespace WelveMex.ClickerAce.Interface.Builtin.Plugin.Recordings
{
    /// <remarks>Interface Builtin.Plugin.Recordings
    /// </remarks>
    public interface IRecordingPlugin
    {
        /// <summary>
        /// This is a plain settable Action, so assigning it replaces any earlier handler instead of
        /// adding another.
        /// </summary>
        Action<object, IRecordingEventArgs> RecordEvent
        {
            get; set;
        }
        bool IsRecoding { get; }
        bool Start();
        bool Stop();
    }

    /// <remarks>Interface Builtin.Plugin.Recordings
    /// </remarks>
    public delegate void RecordingEventHandler(object sender, IRecordingEventArgs e);
}
