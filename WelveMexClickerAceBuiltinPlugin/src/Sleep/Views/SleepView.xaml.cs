using System.Windows.Controls;

namespace WelveMex.ClickerAce.Builtin.Plugin.Sleep.Views
{
    public partial class SleepView : UserControl
    {
        public SleepView()
        {
            InitializeComponent();
        }
    }
}
