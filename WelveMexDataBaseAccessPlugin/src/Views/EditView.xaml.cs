using System.Windows.Controls;

namespace WelveMex.DataBaseAccessPlugin.Views
{
    /// <summary>
    /// Editor of the query step; its view model is WelveMex.DataBaseAccessPlugin.ViewModels.EditViewModel.
    /// </summary>
    public partial class EditView : UserControl
    {
        public EditView()
        {
            InitializeComponent();
        }
    }
}
