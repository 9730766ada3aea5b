/*
 * Code-behind that only loads the edit view's XAML; PluginModule registers it for navigation by
 * its full name.
 */
using System.Windows.Controls;

namespace CalcConverterPlugin.Views
{
    /// <summary>
    /// EditView.xaml の相互作用ロジック
    /// </summary>
    public partial class EditView : UserControl
    {
        public EditView()
        {
            InitializeComponent();
        }
    }
}
