using System.Windows.Controls;

namespace WelveMex.ClickerAce.Core.Views.Services
{
    /// <summary>
    /// One plan of the Windows service (view model: ServiceEditDialogViewModel).
    /// </summary>
    public partial class ServiceEditDialog : UserControl
    {
        public ServiceEditDialog()
        {
            InitializeComponent();
        }
    }
}
