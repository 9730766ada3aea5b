/*
 * Declares ExtractIconEx, which fills the caller's arrays with large and small icon handles taken
 * from a file.
 */
using System;
using System.Runtime.InteropServices;

namespace WelveMex.WinApi.PlatformInvokes
{
    // Interop for Shell32 library functions.
    internal static class Shell32
    {
        internal static class NativeMethods
        {
            /// <summary>
            /// CharSet.Auto marshals szFileName as a Unicode string on current Windows.
            /// </summary>
            [DllImport("shell32.dll", CharSet = CharSet.Auto)]
            internal static extern uint ExtractIconEx(string szFileName, int nIconIndex, IntPtr[] phiconLarge, IntPtr[] phiconSmall, uint nIcons);
        }
    }
}
