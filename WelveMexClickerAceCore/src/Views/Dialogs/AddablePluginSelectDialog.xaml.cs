using System.Windows.Controls;

namespace WelveMex.ClickerAce.Core.Views.Dialogs
{
    /// <summary>
    /// Chooses the plug-in of a new step (view model: AddablePluginSelectViewModel).
    /// </summary>
    public partial class AddablePluginSelectDialog : UserControl
    {
        public AddablePluginSelectDialog()
        {
            InitializeComponent();
        }
    }
}
