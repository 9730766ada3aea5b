/*
 * Code-behind for the common dialog view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace WelveMex.Wpf.Framework.Views.Dialogs;

public partial class CommonDialogBase : UserControl
{
    public CommonDialogBase()
    {
        InitializeComponent();
    }
}
