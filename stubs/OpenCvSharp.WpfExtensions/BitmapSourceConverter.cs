// Stand-in for OpenCvSharp4.WpfExtensions' BitmapSourceConverter, written for this project from its callers.
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions
{
    /// <summary>Copies images between OpenCV Mats, WPF BitmapSources and GDI+ Bitmaps.</summary>
    public static class BitmapSourceConverter
    {
        private const double Dpi = 96;

        /// <summary>
        /// A 96-dpi WriteableBitmap (not frozen) with the Mat's pixels: CV_8UC1 → Gray8,
        /// CV_8UC3 → Bgr24, CV_8UC4 → Bgra32.
        /// </summary>
        public static BitmapSource ToBitmapSource(this Mat src)
        {
            if (src == null)
                throw new ArgumentNullException(nameof(src));

            var type = src.Type();
            PixelFormat format;
            if (type == MatType.CV_8UC1)
                format = PixelFormats.Gray8;
            else if (type == MatType.CV_8UC3)
                format = PixelFormats.Bgr24;
            else if (type == MatType.CV_8UC4)
                format = PixelFormats.Bgra32;
            else
                throw new ArgumentException($"Only CV_8UC1, CV_8UC3 and CV_8UC4 can be converted, not {type}.", nameof(src));

            // A sub-matrix has gaps between rows, so it is copied into a continuous one first.
            var continuous = src.IsContinuous() ? src : src.Clone();
            try
            {
                var stride = (int)continuous.Step();
                var bitmap = new WriteableBitmap(continuous.Width, continuous.Height, Dpi, Dpi, format, null);
                bitmap.WritePixels(new Int32Rect(0, 0, continuous.Width, continuous.Height),
                    continuous.Data, stride * continuous.Height, stride);
                return bitmap;
            }
            finally
            {
                if (!ReferenceEquals(continuous, src))
                    continuous.Dispose();
            }
        }

        /// <summary>A frozen bitmap decoded from the Bitmap saved as PNG.</summary>
        public static BitmapSource ToBitmapSource(this System.Drawing.Bitmap src)
        {
            if (src == null)
                throw new ArgumentNullException(nameof(src));

            using (var stream = new MemoryStream())
            {
                src.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var bitmap = new WriteableBitmap(decoder.Frames[0]);
                bitmap.Freeze();
                return bitmap;
            }
        }

        /// <summary>
        /// A Mat with a copy of the pixels: Bgra32, Bgr32, Pbgra32 and Cmyk32 → CV_8UC4; Bgr24 and
        /// Rgb24 (reordered to BGR) → CV_8UC3; Gray8 and Indexed8 (as gray) → CV_8UC1; any other
        /// format is converted to Bgra32 first.
        /// </summary>
        public static Mat ToMat(this BitmapSource src)
        {
            if (src == null)
                throw new ArgumentNullException(nameof(src));

            var format = src.Format;
            MatType type;
            if (format == PixelFormats.Bgra32 || format == PixelFormats.Bgr32 || format == PixelFormats.Pbgra32 || format == PixelFormats.Cmyk32)
                type = MatType.CV_8UC4;
            else if (format == PixelFormats.Bgr24 || format == PixelFormats.Rgb24)
                type = MatType.CV_8UC3;
            else if (format == PixelFormats.Gray8)
                type = MatType.CV_8UC1;
            else if (format == PixelFormats.Indexed8)
            {
                src = new FormatConvertedBitmap(src, PixelFormats.Gray8, null, 0);
                type = MatType.CV_8UC1;
            }
            else
            {
                src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
                type = MatType.CV_8UC4;
            }

            var mat = new Mat(src.PixelHeight, src.PixelWidth, type);
            var stride = (int)mat.Step();
            src.CopyPixels(Int32Rect.Empty, mat.Data, stride * mat.Rows, stride);

            if (format == PixelFormats.Rgb24)
                Cv2.CvtColor(mat, mat, ColorConversionCodes.RGB2BGR);
            return mat;
        }
    }
}
