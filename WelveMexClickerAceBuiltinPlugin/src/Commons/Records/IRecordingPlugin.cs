/*
 * Defines a recorder plugin that is started and stopped and that reports recordings through a
 * settable callback.
 */
using System;

namespace WelveMex.ClickerAce.Builtin.Plugin.Commons.Records
{
    public delegate void RecordingEventHandler(object sender, RecordingEventArgs e);

    public interface IRecordingPlugin
    {
        Action<object, RecordingEventArgs> RecordEvent { get; set; }
        bool IsRecoding { get; }

        bool Start();
        bool Stop();
    }
}
