using System.Windows.Controls;

namespace WelveMex.ClickerAce.Core.Views.Dialogs
{
    /// <summary>
    /// Edits a group's title and icon (view model: EditGroupDialogViewModel).
    /// </summary>
    public partial class EditGroupDialog : UserControl
    {
        public EditGroupDialog()
        {
            InitializeComponent();
        }
    }
}
