using System.Windows.Controls;

namespace WelveMex.ClickerAce.Core.Views.Dialogs
{
    /// <summary>
    /// Licence type and code (view model: LicenseCheckDialogViewModel).
    /// </summary>
    public partial class LicenseCheckDialog : UserControl
    {
        public LicenseCheckDialog()
        {
            InitializeComponent();
        }
    }
}
