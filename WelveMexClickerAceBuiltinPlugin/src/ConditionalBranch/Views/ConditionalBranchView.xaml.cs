/*
 * WPF user control whose constructor only builds the visual content declared in its markup.
 */
using System.Windows.Controls;

namespace WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch.Views {
    /// <summary>
    /// ConditionalBranchView.xaml의 상호 작용 논리
    /// </summary>
    public partial class ConditionalBranchView : UserControl {
        public ConditionalBranchView() {
            // Loads the markup's elements; without this call the control shows nothing.
            InitializeComponent();
        }
    }
}
