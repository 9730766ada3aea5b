using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace WelveMex.WinApi
{
    public static class Image32
    {
        /// <summary>
        /// A frozen copy of the image, alpha kept; null for null.
        /// </summary>
        public static BitmapSource ToBitmapSource(Image image)
        {
            if (image == null) return null;
            using (var stream = new MemoryStream())
            {
                // PNG keeps the alpha channel through the save and reload.
                image.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the stream may be disposed
                // when the using block ends.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }
    }
}
