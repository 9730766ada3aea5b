using System;

namespace WelveMex.WinApi
{
    /// <summary>
    /// A window handle.
    /// </summary>
    public struct HWND : IEquatable<HWND>
    {
        private readonly IntPtr handle;

        private HWND(IntPtr handle) => this.handle = handle;

        public bool IsNull => handle == IntPtr.Zero;

        public static explicit operator HWND(IntPtr handle) => new HWND(handle);
        public static implicit operator IntPtr(HWND hWnd) => hWnd.handle;

        public static bool operator ==(HWND left, HWND right) => left.handle == right.handle;
        public static bool operator !=(HWND left, HWND right) => left.handle != right.handle;

        public bool Equals(HWND other) => handle == other.handle;
        public override bool Equals(object obj) => obj is HWND other && Equals(other);
        public override int GetHashCode() => handle.GetHashCode();
    }
}
