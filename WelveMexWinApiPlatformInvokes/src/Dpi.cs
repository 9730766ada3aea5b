using System;
using static WelveMex.WinApi.PlatformInvokes.User32.NativeMethods;

namespace WelveMex.WinApi
{
    /// <summary>
    /// Dots per inch of a monitor; the scale is relative to 96.
    /// </summary>
    public struct Dpi : IEquatable<Dpi>
    {
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;

        public Dpi(uint x, uint y)
        {
            X = x;
            Y = y;
        }

        public uint X { get; }
        public uint Y { get; }

        public double ScaleX => X / 96.0;
        public double ScaleY => Y / 96.0;

        /// <summary>
        /// The system DPI, read from the screen's device context.
        /// </summary>
        public static Dpi System
        {
            get
            {
                var hdc = GetDC(IntPtr.Zero);
                try
                {
                    return new Dpi((uint)GetDeviceCaps(hdc, LOGPIXELSX), (uint)GetDeviceCaps(hdc, LOGPIXELSY));
                }
                finally
                {
                    ReleaseDC(IntPtr.Zero, hdc);
                }
            }
        }

        public static bool operator ==(Dpi left, Dpi right) => left.Equals(right);
        public static bool operator !=(Dpi left, Dpi right) => !left.Equals(right);

        public bool Equals(Dpi other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Dpi other && Equals(other);
        public override int GetHashCode() => (int)(X * 397 ^ Y);
    }
}
