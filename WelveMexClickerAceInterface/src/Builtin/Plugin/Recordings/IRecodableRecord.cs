/*
 * Defines a waitable plugin record that also exposes a top window handle and a process id.
 */
using WelveMex.ClickerAce.Plugin.Interfaces;
using System;

namespace WelveMex.ClickerAce.Interface.Builtin.Plugin.Recordings
{
    /// <remarks>Interface Builtin.Plugin.Recordings
    /// </remarks>
    public interface IRecodableRecord : IWaitablePluginRecord
    {
        nint TopHwnd { get; }

        uint ProcessId { get; }
    }
}
