using System.Windows.Controls;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Views
{
    public partial class LoopEditView : UserControl
    {
        /// <summary>
        /// This loads the paired XAML; named elements are null before this call.
        /// </summary>
        public LoopEditView()
        {
            InitializeComponent();
        }
    }
}
