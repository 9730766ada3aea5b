/*
 * Converts a bound value to true when it is null and to false otherwise; converting back is not
 * supported and throws.
 */
using System;
using System.Windows.Data;

namespace WelveMex.Wpf.Controls.Converters
{
    public class IsNullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value == null;

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
