using System.Windows.Controls;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Views
{
    public partial class LoopGroupView : UserControl
    {
        /// <summary>
        /// This loads the paired XAML; named elements are null before this call.
        /// </summary>
        public LoopGroupView()
        {
            InitializeComponent();
        }
    }
}
