using System.Windows.Controls;

namespace WelveMex.ClickerAce.Core.Views.Dialogs
{
    /// <summary>
    /// The current licence (view model: LicenseViewDialogViewModel).
    /// </summary>
    public partial class LicenseViewDialog : UserControl
    {
        public LicenseViewDialog()
        {
            InitializeComponent();
        }
    }
}
