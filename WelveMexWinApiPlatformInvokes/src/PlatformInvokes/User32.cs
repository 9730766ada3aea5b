using System;
using System.Runtime.InteropServices;

namespace WelveMex.WinApi.PlatformInvokes
{
    // Interop for user32.dll and gdi32.dll functions used by Window32, Mouse32, Keyboard32, Hook32 and Monitor32.
    internal static class User32
    {
        internal static class NativeMethods
        {
            [DllImport("user32.dll")]
            internal static extern IntPtr GetForegroundWindow();

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool SetForegroundWindow(IntPtr hWnd);

            [DllImport("user32.dll")]
            internal static extern IntPtr GetDesktopWindow();

            [DllImport("user32.dll")]
            internal static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool IsWindowVisible(IntPtr hWnd);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool IsWindowEnabled(IntPtr hWnd);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool IsIconic(IntPtr hWnd);

            [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
            internal static extern int GetWindowLong(IntPtr hWnd, int nIndex);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool GetCursorPos(out POINT lpPoint);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool SetCursorPos(int x, int y);

            /// <summary>
            /// cbSize is the size of one INPUT as Marshal.SizeOf gives it; the result is how many
            /// inputs were inserted, and 0 means they were blocked, with the reason in
            /// Marshal.GetLastWin32Error.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true)]
            internal static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

            /// <summary>
            /// The array needs 256 bytes, one per virtual-key code; a byte's high bit means the key
            /// is down, its low bit that it is toggled.
            /// </summary>
            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool GetKeyboardState(byte[] lpKeyState);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool SetKeyboardState(byte[] lpKeyState);

            /// <summary>
            /// The delegate must stay referenced until UnhookWindowsHookEx, since the native side
            /// keeps only a pointer and calling a collected delegate crashes.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true)]
            internal static extern IntPtr SetWindowsHookEx(int idHook, LowLevelProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool UnhookWindowsHookEx(IntPtr hhk);

            /// <summary>
            /// A hook procedure passes each event on through this so later hooks still see it; for
            /// a negative nCode it must do nothing else.
            /// </summary>
            [DllImport("user32.dll")]
            internal static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

            /// <summary>
            /// A null name gives the handle of the running executable, the hMod usually passed for
            /// a low-level hook.
            /// </summary>
            [DllImport("kernel32.dll")]
            internal static extern IntPtr GetModuleHandle(string lpModuleName);

            [DllImport("user32.dll")]
            internal static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

            [DllImport("user32.dll")]
            internal static extern int GetSystemMetrics(int nIndex);

            /// <summary>
            /// Each DC taken here must go back through ReleaseDC with the same hWnd.
            /// </summary>
            [DllImport("user32.dll")]
            internal static extern IntPtr GetDC(IntPtr hWnd);

            [DllImport("user32.dll")]
            internal static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

            [DllImport("gdi32.dll")]
            internal static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

            internal delegate IntPtr LowLevelProc(int nCode, IntPtr wParam, IntPtr lParam);

            [StructLayout(LayoutKind.Sequential)]
            internal struct RECT
            {
                public int Left, Top, Right, Bottom;
            }

            [StructLayout(LayoutKind.Sequential)]
            internal struct POINT
            {
                public int X, Y;
            }

            [StructLayout(LayoutKind.Sequential)]
            internal struct MOUSEINPUT
            {
                public int dx;
                public int dy;
                public int mouseData;
                public uint dwFlags;
                public uint time;
                /// <summary>
                /// dwExtraInfo is pointer-sized, so this struct and INPUT differ in size between
                /// 32-bit and 64-bit processes.
                /// </summary>
                public IntPtr dwExtraInfo;
            }

            [StructLayout(LayoutKind.Sequential)]
            internal struct INPUT
            {
                public uint type;
                public MOUSEINPUT mi;
                // MOUSEINPUT is the largest member of the native union, so this layout has its size.
            }

            [StructLayout(LayoutKind.Sequential)]
            internal struct KBDLLHOOKSTRUCT
            {
                public uint vkCode;
                public uint scanCode;
                public uint flags;
                public uint time;
                public IntPtr dwExtraInfo;
            }
        }
    }
}
