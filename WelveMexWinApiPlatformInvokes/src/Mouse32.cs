using System;
using System.Drawing;
using System.Runtime.InteropServices;
using static WelveMex.WinApi.PlatformInvokes.User32.NativeMethods;

namespace WelveMex.WinApi
{
    public static class Mouse32
    {
        /// <summary>
        /// Win32 MOUSEEVENTF_* flags.
        /// </summary>
        [Flags]
        public enum MOUSEEVENTF : uint
        {
            MOVE = 0x0001,
            LEFTDOWN = 0x0002,
            LEFTUP = 0x0004,
            RIGHTDOWN = 0x0008,
            RIGHTUP = 0x0010,
            MIDDLEDOWN = 0x0020,
            MIDDLEUP = 0x0040,
            XDOWN = 0x0080,
            XUP = 0x0100,
            WHEEL = 0x0800,
            HWHEEL = 0x1000,
        }

        /// <summary>
        /// Marks input sent by a play, so the play's own keyboard hook lets it pass.
        /// </summary>
        private static readonly IntPtr PlayInputExtraInfo = new IntPtr(1);

        public static Point GetCursorPos()
        {
            PlatformInvokes.User32.NativeMethods.GetCursorPos(out var point);
            return new Point(point.X, point.Y);
        }

        public static void SetCursorPos(Point point) => PlatformInvokes.User32.NativeMethods.SetCursorPos(point.X, point.Y);

        public static void Move(Point point) => SetCursorPos(point);

        /// <summary>
        /// Sends one mouse event at the cursor; mouseData is the wheel delta or the X button.
        /// </summary>
        public static void Input(int mouseData, MOUSEEVENTF flags)
        {
            var input = new INPUT
            {
                type = 0,
                mi = new MOUSEINPUT { mouseData = mouseData, dwFlags = (uint)flags, dwExtraInfo = PlayInputExtraInfo },
            };
            SendInput(1, new[] { input }, Marshal.SizeOf(typeof(INPUT)));
        }
    }
}
