/*
 * WPF user control code-behind whose constructor only loads the control's XAML-defined layout.
 */
using System.Windows.Controls;

namespace WelveMex.ClickerAce.Builtin.Plugin.PlanInclude.Views
{
    /// <summary>
    /// Interaction logic for PlanIncludeView.xaml
    /// </summary>
    public partial class PlanIncludeView : UserControl
    {
        public PlanIncludeView()
        {
            // Builds the visual tree from the XAML; without this call the control renders empty.
            InitializeComponent();
        }
    }
}
