// Stand-in for Prism's Dialog attached properties, written for this project from its callers.
using System.Windows;

namespace Prism.Services.Dialogs
{
    /// <summary>Attached WindowStyle: set on a dialog view, it becomes the Style of the window hosting it.</summary>
    public static class Dialog
    {
        public static readonly DependencyProperty WindowStyleProperty =
            DependencyProperty.RegisterAttached("WindowStyle", typeof(Style), typeof(Dialog), new PropertyMetadata(null));

        public static Style GetWindowStyle(DependencyObject obj)
        {
            return (Style)obj.GetValue(WindowStyleProperty);
        }

        public static void SetWindowStyle(DependencyObject obj, Style value)
        {
            obj.SetValue(WindowStyleProperty, value);
        }
    }
}
