namespace WelveMex.PausePlugin.ViewModels
{
    /// <summary>
    /// 一定時間の設定 (Record.WaitTime)
    /// </summary>
    public class FixedTimeViewModel : PauseTypeViewModelBase
    {
        public FixedTimeViewModel(PluginRecord record) : base(record)
        {
        }
    }
}
