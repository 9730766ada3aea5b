using System.Windows.Controls;

namespace WelveMex.ClickerAce.Core.Views
{
    /// <summary>
    /// The program's menu (view model: RibbonMenuViewModel).
    /// </summary>
    public partial class RibbonMenu : UserControl
    {
        public RibbonMenu()
        {
            InitializeComponent();
        }
    }
}
