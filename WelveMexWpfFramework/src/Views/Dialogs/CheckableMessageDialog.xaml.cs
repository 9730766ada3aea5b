/*
 * Code-behind for the checkable message dialog view. When its Loaded handler runs, it walks up the
 * visual tree from itself to the hosting Window and activates it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelveMex.Wpf.Framework.Views.Dialogs;

public partial class CheckableMessageDialog : UserControl
{
    public CheckableMessageDialog()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        for (DependencyObject? d = this; d is not null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is Window w)
            {
                w.Activate();
                break;
            }
        }
    }
}
