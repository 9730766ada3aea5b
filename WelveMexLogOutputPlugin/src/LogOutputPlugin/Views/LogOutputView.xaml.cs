using System.Windows.Controls;

namespace WelveMex.LogOutputPlugin.Views
{
    /// <summary>
    /// Editor of the log output step; its view model is LogOutputViewModel.
    /// </summary>
    public partial class LogOutputView : UserControl
    {
        public LogOutputView()
        {
            InitializeComponent();
        }
    }
}
