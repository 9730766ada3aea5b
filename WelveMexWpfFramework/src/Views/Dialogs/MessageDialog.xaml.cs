/*
 * Code-behind for the message dialog view. On load, it climbs the visual tree until it reaches the
 * enclosing Window, then activates that window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelveMex.Wpf.Framework.Views.Dialogs;

public partial class MessageDialog : UserControl
{
    public MessageDialog()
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
