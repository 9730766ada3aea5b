/*
 * Holds one match found on the screen, its rectangle and match rate, and notifies bound views when
 * either is replaced.
 */
using Prism.Mvvm;
using System.Windows;

namespace WelveMex.ImageIdentificationPlugin.Structures
{
    public class HitTargetInfo : BindableBase
    {
        private double _matchRate;
        private Rect _rect;
        public double MatchRate
        {
            get => _matchRate;
            set => SetProperty(ref _matchRate, value);
        }
        public Rect Rect
        {
            get => _rect;
            set => SetProperty(ref _rect, value);
        }
        /// <summary>
        /// X, Y, Width, Height, Point and Center are computed from Rect and raise no change
        /// notification of their own.
        /// </summary>
        public double X => Rect.X;
        public double Y => Rect.Y;
        public double Width => Rect.Width;
        public double Height => Rect.Height;
        public Point Point => Rect.Location;
        /// <summary>
        /// The center is the rectangle's midpoint; for example, Rect (10, 20, 100, 40) gives (60,
        /// 40).
        /// </summary>
        public Point Center => new Point(X + Width / 2, Y + Height / 2);
    }
}
