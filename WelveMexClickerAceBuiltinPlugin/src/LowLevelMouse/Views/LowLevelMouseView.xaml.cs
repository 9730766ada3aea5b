using System.Windows.Controls;
using System.Windows.Input;
using WelveMex.ClickerAce.Builtin.Plugin.LowLevelMouse.ViewModels;

namespace WelveMex.ClickerAce.Builtin.Plugin.LowLevelMouse.Views
{
    public partial class LowLevelMouseView : UserControl
    {
        public LowLevelMouseView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A click on the captured screen picks the position (image pixels are screen pixels).
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var pt = e.GetPosition((Image)sender);
            (DataContext as LowLevelMouseViewModel)?.PositionClickCommand.Execute(new System.Drawing.Point((int)pt.X, (int)pt.Y));
        }
    }
}
