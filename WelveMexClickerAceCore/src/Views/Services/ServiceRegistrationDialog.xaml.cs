using System.Windows.Controls;

namespace WelveMex.ClickerAce.Core.Views.Services
{
    /// <summary>
    /// The plans run by the Windows service (view model: ServiceRegistrationDialogViewModel).
    /// </summary>
    public partial class ServiceRegistrationDialog : UserControl
    {
        public ServiceRegistrationDialog()
        {
            InitializeComponent();
        }
    }
}
