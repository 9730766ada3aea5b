using System.Windows;
using System.Windows.Controls;

namespace WelveMex.ClickerAce.Builtin.Plugin.Variable.Views
{
  public partial class VariableView : UserControl
  {
    public VariableView()
    {
      // Builds the XAML-declared tree; AddButton is null until this runs.
      InitializeComponent();
    }
  }
}
