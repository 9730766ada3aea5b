/*
 * Implements the operation composite commands with one shared instance per action, so several view
 * models can register handlers on the same command. Most commands monitor activity, which limits
 * execution to registrations whose IsActive is true. One boolean option, IsRepeatSetTestPlayEnd,
 * is stored here and raises change notification through BindableBase.
 */
using Prism.Commands;
using Prism.Mvvm;

namespace WelveMex.ClickerAce.Core.Commands
{
    // 操作命令
    public class OperationCommands : BindableBase, IOperationCommands
    {
        /// <summary>
        /// Created without monitoring, so every registered command runs on ClosePlan regardless of
        /// IsActive.
        /// </summary>
        public CompositeCommand ClosePlan { get; } = new CompositeCommand();
        public CompositeCommand Play { get; } = new CompositeCommand(true);
        public CompositeCommand Record { get; } = new CompositeCommand(true);
        public CompositeCommand AddToCurrentOperate { get; } = new CompositeCommand(true);
        public CompositeCommand AddToTopOperate { get; } = new CompositeCommand(true);
        public CompositeCommand AddToBottomOperate { get; } = new CompositeCommand(true);
        public CompositeCommand AddToEndOperate { get; } = new CompositeCommand(true);
        public CompositeCommand EditOperate { get; } = new CompositeCommand(true);
        public CompositeCommand GroupEditOperate { get; } = new CompositeCommand(true);
        public CompositeCommand DeleteOperate { get; } = new CompositeCommand(true);
        public CompositeCommand AddLoop { get; } = new CompositeCommand(true);
        public CompositeCommand TestPlay { get; } = new CompositeCommand(true);
        public CompositeCommand SetTestPlayStart { get; } = new CompositeCommand(true);
        public CompositeCommand SetTestPlayEnd { get; } = new CompositeCommand(true);
        /// <summary>
        /// Backing store for IsRepeatSetTestPlayEnd; it starts false.
        /// </summary>
        private bool _isRepeatSetTestPlayEnd;

        public bool IsRepeatSetTestPlayEnd
        {
            get { return _isRepeatSetTestPlayEnd; }
            // SetProperty writes and raises PropertyChanged only when the new value differs, so
            // assigning the same value notifies no one.
            set { SetProperty(ref _isRepeatSetTestPlayEnd, value); }
        }
        /// <summary>
        /// A separate command from the flag above; executing it does not change the flag here.
        /// </summary>
        public CompositeCommand RepeatSetTestPlayEnd { get; } = new CompositeCommand(true);
        public CompositeCommand ClearAllTestPlayEnd { get; } = new CompositeCommand(true);
        public CompositeCommand ClearAllTestPosition { get; } = new CompositeCommand(true);
        public CompositeCommand DragEnter { get; } = new CompositeCommand(true);
        public CompositeCommand DragOver { get; } = new CompositeCommand(true);
        public CompositeCommand DragLeave { get; } = new CompositeCommand(true);
        public CompositeCommand Drop { get; } = new CompositeCommand(true);
        public CompositeCommand RunSpeedChange { get; } = new CompositeCommand(true);
        public CompositeCommand InstallService { get; } = new CompositeCommand(true);
        public CompositeCommand Disabled { get; } = new CompositeCommand(true);
    }
}
