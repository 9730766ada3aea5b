/*
 * Code-behind for the editing view the module registers for navigation; its constructor only loads
 * the XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelveMex.StartApplicationPlugin.Views
{
    /// <summary>
    /// StartApplicationView.xaml の相互作用ロジック
    /// </summary>
    public partial class StartApplicationView : UserControl
    {
        public StartApplicationView()
        {
            InitializeComponent();
        }
    }
}
