using System.Drawing;
using static WelveMex.WinApi.PlatformInvokes.User32.NativeMethods;

namespace WelveMex.WinApi
{
    public static class Window32
    {
        private const uint GW_HWNDNEXT = 2;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        public static HWND GetForeground() => (HWND)GetForegroundWindow();

        public static bool SetForeground(HWND hWnd) => SetForegroundWindow(hWnd);

        public static HWND GetDesktopWindow() => (HWND)PlatformInvokes.User32.NativeMethods.GetDesktopWindow();

        /// <summary>
        /// The next window below hWnd in Z-order that is visible, enabled, not minimized and may be activated; null when there is none.
        /// </summary>
        public static HWND GetNextActivableWindow(HWND hWnd)
        {
            var next = GetWindow(hWnd, GW_HWNDNEXT);
            while (next != System.IntPtr.Zero)
            {
                var exStyle = GetWindowLong(next, GWL_EXSTYLE);
                if (IsWindowVisible(next) && IsWindowEnabled(next) && !IsIconic(next)
                    && (exStyle & (WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE)) == 0)
                {
                    return (HWND)next;
                }
                next = GetWindow(next, GW_HWNDNEXT);
            }
            return (HWND)System.IntPtr.Zero;
        }

        /// <summary>
        /// A copy of the screen area the window covers.
        /// </summary>
        public static Bitmap GetWindowCapture(HWND hWnd)
        {
            GetWindowRect(hWnd, out var rect);
            var bitmap = new Bitmap(rect.Right - rect.Left, rect.Bottom - rect.Top);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(rect.Left, rect.Top, 0, 0, bitmap.Size);
            }
            return bitmap;
        }
    }
}
