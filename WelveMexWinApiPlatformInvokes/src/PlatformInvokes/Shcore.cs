/*
 * Declares the Shcore.dll entry points for reading a monitor's DPI and a process's DPI awareness.
 * GetDpiForMonitor writes horizontal and vertical DPI into the caller's ref variables, and
 * GetProcessDpiAwareness writes into the nested enum.
 */
using System;
using System.Runtime.InteropServices;

namespace WelveMex.WinApi.PlatformInvokes
{
    // Interop for Shcore.dll 
    internal static class Shcore
    {
        internal static class NativeMethods
        {
            /// <summary>
            /// The uint result is a status code, and the DPI values are only set when the call
            /// succeeds.
            /// </summary>
            [DllImport("Shcore.dll", SetLastError = true)]
            internal static extern uint GetDpiForMonitor(
                [In] IntPtr hmonitor, // Monitor handle
                [In] Monitor32.MonitorDpiType dpiType, // Monitor DPI type
                ref uint dpiX, // DPI in the horizontal direction
                ref uint dpiY); // DPI in the vertical direction


            [DllImport("Shcore.dll", SetLastError = true)]
            internal static extern int GetProcessDpiAwareness(
                [In] IntPtr hProcess, 
                [Out] out ProcessDpiAwareness value);

            /// <summary>
            /// The explicit values match the integers the native call writes into value.
            /// </summary>
            internal enum ProcessDpiAwareness
            {
                DpiUnaware = 0,
                SystemDpiAware = 1,
                PerMonitorDpiAware = 2
            }
        }
    }
}
