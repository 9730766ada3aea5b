using WelveMex.ClickerAce.Plugin;

using Prism.Events;

using System.Windows.Controls;
using System.Windows.Input;
using WelveMex.ImageIdentificationPlugin.ViewModels;

namespace WelveMex.ImageIdentificationPlugin.Views
{
    /// <summary>
    ///     EditView.xaml 的交互逻辑
    /// </summary>
    public partial class EditView : UserControl
    {
        /// <summary>
        /// 构造函数，初始化EditView。
        /// </summary>
        public EditView()
        {
            // Named elements such as ImageCanvas and matrixTransform stay null until this returns.
            InitializeComponent(); // 初始化XAML中定义的组件和控件
        }

        // The click on the search image is handed to the command as a position on the canvas.
        private void TargetCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ((EditViewModel)DataContext).PositionClickCommand.Execute(e.GetPosition((Canvas)sender));
        }
    }
}
