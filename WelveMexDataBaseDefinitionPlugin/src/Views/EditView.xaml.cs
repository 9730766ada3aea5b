using System.Windows;
using System.Windows.Controls;
using WelveMex.DataBaseDefinitionPlugin.ViewModels;

namespace WelveMex.DataBaseDefinitionPlugin.Views
{
    /// <summary>
    /// Editor of the ODBC connection group; its view model is WelveMex.DataBaseDefinitionPlugin.ViewModels.EditViewModel.
    /// </summary>
    public partial class EditView : UserControl
    {
        public EditView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// An edited connection string gives its password to the password field.
        /// </summary>
        private void ConnectionString_LostFocus(object sender, RoutedEventArgs e)
        {
            (DataContext as EditViewModel)?.UpdatedConnectionStringCommand.Execute();
        }
    }
}
