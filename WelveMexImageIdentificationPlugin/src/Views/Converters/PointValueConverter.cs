/*
 * Formats a Point as text rounded to whole numbers, so (12.6, 3.2) shows as "(X=13, Y=3)". Any
 * other value gives an empty string, and converting back is not supported.
 */
using System.Windows;
using System.Windows.Data;

namespace WelveMex.ImageIdentificationPlugin.Views.Converters
{
    public class PointValueConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is Point p)) return string.Empty;

            return string.Format("(X={0:0}, Y={1:0})", p.X, p.Y);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }

    }
}
