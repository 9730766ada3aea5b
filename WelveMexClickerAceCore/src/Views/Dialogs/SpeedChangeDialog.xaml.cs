using System.Windows.Controls;

namespace WelveMex.ClickerAce.Core.Views.Dialogs
{
    /// <summary>
    /// Run speed dialog (view model: SpeedChangeViewModel).
    /// </summary>
    public partial class SpeedChangeDialog : UserControl
    {
        public SpeedChangeDialog()
        {
            InitializeComponent();
        }
    }
}
