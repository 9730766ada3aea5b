using System.Windows.Controls;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Views
{
    public partial class FileRowLoopGroupView : UserControl
    {
        /// <summary>
        /// This loads the paired XAML; named elements are null before this call.
        /// </summary>
        public FileRowLoopGroupView()
        {
            InitializeComponent();
        }
    }
}
