using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace WelveMex.ImageIdentificationPlugin.Views.Converters
{
    /// <summary>
    /// Builds the geometry of a cross centered on the point, with arms 10 units each side (a Path's
    /// Data takes no markup string from a converter). A non-Point value gives an empty path.
    /// </summary>
    public class PointToCrossPathConverter : IValueConverter
    {
        const int length = 10;

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is Point p)) return string.Empty;

            var x = p.X;
            var y = p.Y;

            // A point (50,20) gives "M50,10 50,30 M40,20 60,20".
            return Geometry.Parse($"M{x},{y - length} {x},{y + length} M{x - length},{y} {x + length},{y}");
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
