using System.Windows.Controls;

namespace WelveMex.ClickerAce.Core.Views.Dialogs
{
    /// <summary>
    /// Chooses a step of the plan's flow (view model: ChooseOperateDialogViewModel).
    /// </summary>
    public partial class ChooseOperateDialog : UserControl
    {
        public ChooseOperateDialog()
        {
            InitializeComponent();
        }
    }
}
