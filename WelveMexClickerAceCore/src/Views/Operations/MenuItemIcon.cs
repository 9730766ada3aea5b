/*
 * An image control shows a grey copy of its picture while disabled and the original while enabled,
 * through a callback attached to the inherited IsEnabled property.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelveMex.ClickerAce.Core.Views.Operations
{
    public class MenuItemIcon : Image
    {
        static MenuItemIcon()
        {
            // The callback runs only on changes, so an icon that starts enabled keeps its original
            // image.
            IsEnabledProperty.OverrideMetadata(typeof(MenuItemIcon), new FrameworkPropertyMetadata(true, OnAutoGreyScaleImageIsEnabledPropertyChanged));
        }

        private static void OnAutoGreyScaleImageIsEnabledPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            if (source is MenuItemIcon img)
            {
                if (!Convert.ToBoolean(args.NewValue))
                {
                    // The bitmap is rebuilt from the Source's string form as a URI, so Source must
                    // be URI-backed.
                    var bitmap = new BitmapImage(new Uri(img.Source.ToString()));
                    img.Source = new FormatConvertedBitmap(bitmap, PixelFormats.Gray32Float, null, 0);
                    // Gray32Float has no alpha channel, so the original bitmap becomes the opacity
                    // mask to keep its transparency.
                    img.OpacityMask = new ImageBrush(bitmap);
                }
                else
                {
                    // This assumes Source is still the grey wrapper set when the icon was
                    // disabled.
                    img.Source = ((FormatConvertedBitmap)img.Source).Source;
                    img.OpacityMask = null;
                }
            }
        }


    }
}
