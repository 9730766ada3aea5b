/*
 * Declares the composite commands for editing, playing, recording and test-running operations,
 * plus drag-and-drop and speed changes. All members are get-only command instances for
 * registration, except IsRepeatSetTestPlayEnd.
 */
using System.ComponentModel;
using Prism.Commands;

namespace WelveMex.ClickerAce.Core.Commands
{
    public interface IOperationCommands : INotifyPropertyChanged
    {
        CompositeCommand ClosePlan { get; }
        CompositeCommand Play { get; }
        CompositeCommand Record { get; }
        CompositeCommand AddToCurrentOperate { get; }
        CompositeCommand AddToTopOperate { get; }
        CompositeCommand AddToBottomOperate { get; }
        CompositeCommand AddToEndOperate { get; }
        CompositeCommand EditOperate { get; }
        CompositeCommand GroupEditOperate { get; }
        CompositeCommand DeleteOperate { get; }
        CompositeCommand AddLoop { get; }
        CompositeCommand TestPlay { get; }
        CompositeCommand SetTestPlayStart { get; }
        CompositeCommand SetTestPlayEnd { get; }
        CompositeCommand RepeatSetTestPlayEnd { get; }
        /// <summary>
        /// The only writable member. Since the interface extends INotifyPropertyChanged, an
        /// implementation is expected to raise PropertyChanged when it changes, as
        /// OperationCommands does.
        /// </summary>
        bool IsRepeatSetTestPlayEnd { get; set; }
        CompositeCommand ClearAllTestPlayEnd { get; }
        CompositeCommand ClearAllTestPosition { get; }
        CompositeCommand DragEnter { get; }
        CompositeCommand DragOver { get; }
        CompositeCommand DragLeave { get; }
        CompositeCommand Drop { get; }
        CompositeCommand RunSpeedChange { get; }
        CompositeCommand InstallService { get; }
        CompositeCommand Disabled { get; }
    }
}
