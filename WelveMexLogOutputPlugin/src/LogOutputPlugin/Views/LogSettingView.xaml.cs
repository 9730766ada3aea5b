using System.Windows.Controls;

namespace WelveMex.LogOutputPlugin.Views
{
    /// <summary>
    /// Editor of the log setting step; its view model is LogSettingViewModel.
    /// </summary>
    public partial class LogSettingView : UserControl
    {
        public LogSettingView()
        {
            InitializeComponent();
        }
    }
}
