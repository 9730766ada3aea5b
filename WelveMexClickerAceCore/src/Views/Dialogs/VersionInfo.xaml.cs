using System.Windows.Controls;

namespace WelveMex.ClickerAce.Core.Views.Dialogs
{
    /// <summary>
    /// Version information (view model: VersionInfoViewModel).
    /// </summary>
    public partial class VersionInfo : UserControl
    {
        public VersionInfo()
        {
            InitializeComponent();
        }
    }
}
