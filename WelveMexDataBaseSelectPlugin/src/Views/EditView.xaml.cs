using System.Windows.Controls;

namespace WelveMex.DataBaseSelectPlugin.Views
{
    /// <summary>
    /// Editor of the data-output step; its view model is WelveMex.DataBaseSelectPlugin.ViewModels.EditViewModel.
    /// </summary>
    public partial class EditView : UserControl
    {
        public EditView()
        {
            InitializeComponent();
        }
    }
}
