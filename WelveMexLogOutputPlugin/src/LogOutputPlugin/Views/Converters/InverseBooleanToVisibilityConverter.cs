/*
 * WPF binding converter that hides an element when its bound flag is set, with a reverse mapping
 * for two-way bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelveMex.LogOutputPlugin.Views.Converters
{
    /// <summary>
    /// true gives Collapsed, anything else Visible.
    /// </summary>
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// The pattern needs a boxed bool, so null or the string "True" still yields Visible.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Visible maps back to false; Collapsed, Hidden, null or any non-Visibility value map to
        /// true.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => !(value is Visibility v && v == Visibility.Visible);
    }
}
