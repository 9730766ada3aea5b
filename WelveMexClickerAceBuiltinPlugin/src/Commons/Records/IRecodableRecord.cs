/*
 * Defines a recorded operation that is waitable, cloneable and change-notifying, and that names
 * the window and process it targets.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;

namespace WelveMex.ClickerAce.Builtin.Plugin.Commons.Records
{
    /// <summary>
    /// IExtensibleDataObject keeps unknown members through data-contract round trips.
    /// </summary>
    public interface IRecodableRecord : IWaitablePluginRecord, IPluginRecord, ICloneable, INotifyPropertyChanged, IExtensibleDataObject
    {
        /// <summary>
        /// 操作対象のウィンドウハンドル
        /// </summary>
        IntPtr TopHwnd { get; }

        /// <summary>
        /// 操作対象アプリケーションのプロセスID
        /// </summary>
        uint ProcessId { get; }
    }
}
