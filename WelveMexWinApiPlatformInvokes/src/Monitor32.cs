using System;
using System.Drawing;
using WelveMex.WinApi.PlatformInvokes;
using static WelveMex.WinApi.PlatformInvokes.User32.NativeMethods;

namespace WelveMex.WinApi
{
    public static class Monitor32
    {
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;

        /// <summary>
        /// Native MONITOR_DPI_TYPE numbering.
        /// </summary>
        public enum MonitorDpiType
        {
            MDT_EFFECTIVE_DPI = 0,
            MDT_ANGULAR_DPI = 1,
            MDT_RAW_DPI = 2,
        }

        public static bool IsPerMonitorDpiAware()
        {
            // IntPtr.Zero asks about this process; a failing HRESULT is taken as not per-monitor
            // aware.
            return Shcore.NativeMethods.GetProcessDpiAwareness(IntPtr.Zero, out var awareness) == 0
                && awareness == Shcore.NativeMethods.ProcessDpiAwareness.PerMonitorDpiAware;
        }

        public static Dpi GetDpiFromWindow(IntPtr hwnd)
        {
            // A window that is on no single monitor falls back to the nearest one rather than a
            // null handle.
            var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            uint dpiX = 0, dpiY = 0;
            Shcore.NativeMethods.GetDpiForMonitor(monitor, MonitorDpiType.MDT_EFFECTIVE_DPI, ref dpiX, ref dpiY);
            return new Dpi(dpiX, dpiY);
        }

        /// <summary>
        /// A screenshot of the main display.
        /// </summary>
        public static Bitmap GetDisplayCapture()
        {
            // These metrics give the primary display only, so other monitors are left out of the
            // capture.
            var bitmap = new Bitmap(GetSystemMetrics(SM_CXSCREEN), GetSystemMetrics(SM_CYSCREEN));
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(0, 0, 0, 0, bitmap.Size);
            }
            return bitmap;
        }
    }
}
