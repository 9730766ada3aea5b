using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using static WelveMex.WinApi.PlatformInvokes.User32.NativeMethods;

namespace WelveMex.WinApi
{
    /// <summary>
    /// A process-wide low-level keyboard hook (WH_KEYBOARD_LL) shared by its handlers. It must be installed from a thread with a message loop.
    /// </summary>
    public static class Hook32
    {
        private const int WH_KEYBOARD_LL = 13;

        /// <summary>
        /// Returns false to keep the key from other applications.
        /// </summary>
        public delegate bool LowLevelKeyboardEventHandler(object sender, LowLevelKeyboardEventArgs e);

        public class LowLevelKeyboardEventArgs : EventArgs
        {
            public uint vkCode { get; }
            public IntPtr extraInfo { get; }

            internal LowLevelKeyboardEventArgs(KBDLLHOOKSTRUCT data)
            {
                vkCode = data.vkCode;
                extraInfo = data.dwExtraInfo;
            }
        }

        private static readonly List<LowLevelKeyboardEventHandler> handlers = new List<LowLevelKeyboardEventHandler>();
        private static readonly LowLevelProc hookProc = KeyboardProc;
        private static IntPtr hookHandle = IntPtr.Zero;

        public static bool InstallLowLevelKeyboardHook(LowLevelKeyboardEventHandler handler)
        {
            if (hookHandle == IntPtr.Zero)
            {
                hookHandle = SetWindowsHookEx(WH_KEYBOARD_LL, hookProc, GetModuleHandle(null), 0);
                if (hookHandle == IntPtr.Zero) return false;
            }
            handlers.Add(handler);
            return true;
        }

        public static bool UninstallLowLevelKeyboardHook(LowLevelKeyboardEventHandler handler)
        {
            handlers.Remove(handler);
            if (handlers.Any() || hookHandle == IntPtr.Zero) return true;
            var result = UnhookWindowsHookEx(hookHandle);
            hookHandle = IntPtr.Zero;
            return result;
        }

        private static IntPtr KeyboardProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                var args = new LowLevelKeyboardEventArgs(Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam));
                var pass = true;
                foreach (var handler in handlers.ToArray())
                {
                    pass &= handler(null, args);
                }
                if (!pass) return new IntPtr(1);
            }
            return CallNextHookEx(hookHandle, nCode, wParam, lParam);
        }
    }
}
