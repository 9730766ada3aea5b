using System.Windows.Controls;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Views
{
    public partial class DirectoryFilesLoopGroupView : UserControl
    {
        /// <summary>
        /// This loads the paired XAML; named elements are null before this call.
        /// </summary>
        public DirectoryFilesLoopGroupView()
        {
            InitializeComponent();
        }
    }
}
