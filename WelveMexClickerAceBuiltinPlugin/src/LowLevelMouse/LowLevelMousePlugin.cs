using System;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelveMex.ClickerAce.Builtin.Plugin.Commons;
using WelveMex.ClickerAce.Builtin.Plugin.Commons.Records;
using WelveMex.ClickerAce.Builtin.Plugin.Exceptions;
using WelveMex.ClickerAce.Interface.Builtin.Plugin.Recordings;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.WinApi;

namespace WelveMex.ClickerAce.Builtin.Plugin.LowLevelMouse
{
    /// <summary>
    /// Mouse step: sends one mouse event at a fixed point or at a Point variable. While recording
    /// it reports each button and wheel event of the user as a record.
    /// </summary>
    public class LowLevelMousePlugin : BuiltinPlugin<LowLevelMouseRecord>, IAddablePlugin, IEditablePlugin, IRecordingPlugin
    {
        /// <summary>
        /// Icons are loaded on first access and reused after.
        /// </summary>
        private ImageSource _smallIcon;
        private ImageSource _Icon;
        private ImageSource _largeIcon;

        public override string Title => "マウス操作";

        public override ImageSource SmallIcon =>
            _smallIcon ?? (_smallIcon = new BitmapImage(new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/LowLevelMouse/Assets/LowLevelMouseIcon_x16.png")));

        public override ImageSource Icon =>
            _Icon ?? (_Icon = new BitmapImage(new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/LowLevelMouse/Assets/LowLevelMouseIcon_x32.png")));

        public override ImageSource LargeIcon =>
            _largeIcon ?? (_largeIcon = new BitmapImage(new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/LowLevelMouse/Assets/LowLevelMouseIcon_x48.png")));

        public string EditControlName => "Builtin.LowLevelMouseView";

        public override PluginCategory Category { get; } = DefinedPluginCatetory.Behavior;

        /// <summary>
        /// The version is taken from the module rather than fixed here.
        /// </summary>
        public override PluginVersion Version { get; } = new PluginVersion(CAPluginUtils.GetModuleVersion());

        public override PluginVersion SupportedMinimumVersion { get; } = new PluginVersion(0, 0, 0);

        public enum OperateError
        {
            /// <summary>
            /// This value is carried as ErrorCode in BuiltinPluginException and matched in
            /// GetErrorMessage.
            /// </summary>
            PointVariableWasNotFound = 1,
        }

        public override bool Action(IOperateParameter parameter)
        {
            if (!(parameter.Record is LowLevelMouseRecord record))
            {
                return false;
            }

            // The display is captured before the mouse event, so the image shows the state the
            // event acts on.
            if (record.IsCaptureWindow && !string.IsNullOrEmpty(record.ImageFilePath))
            {
                // The folder of the file is created first, since Save fails on a missing folder.
                Directory.CreateDirectory(Path.GetDirectoryName(record.ImageFilePath));
                using (var capture = Monitor32.GetDisplayCapture())
                {
                    capture.Save(record.ImageFilePath, ImageFormat.Bmp);
                }
            }

            // A wheel scrolls where the pointer is; every other event goes to its position first.
            if (record.Flags != Mouse32.MOUSEEVENTF.WHEEL && record.Flags != Mouse32.MOUSEEVENTF.HWHEEL)
            {
                var pt = record.Pt;
                // A named Point variable overrides the fixed point. A missing variable, or one not
                // holding a System.Windows.Point, throws.
                if (!string.IsNullOrEmpty(record.PosVariableName))
                {
                    if (!parameter.VariableParameters.TryGetValue(record.PosVariableName, out var value) || !(value is System.Windows.Point point))
                    {
                        throw new BuiltinPluginException((int)OperateError.PointVariableWasNotFound, record.PosVariableName);
                    }

                    // Fractions are cut toward zero, e.g. (10.7, 3.2) becomes (10, 3).
                    pt = new System.Drawing.Point((int)point.X, (int)point.Y);
                }

                Mouse32.Move(pt);
            }

            // A MOVE record only moves; every other flag also sends the event with MouseData.
            if (record.Flags != Mouse32.MOUSEEVENTF.MOVE)
            {
                Mouse32.Input(record.MouseData, record.Flags);
            }

            return true;
        }

        public override string GetErrorMessage(Exception e)
        {
            if (e is BuiltinPluginException ex && (OperateError)ex.ErrorCode == OperateError.PointVariableWasNotFound)
            {
                return $"変数[{e.Message}]に座標が設定されていません。";
            }

            return base.GetErrorMessage(e);
        }

        #region IRecordingPlugin

        public Action<object, IRecordingEventArgs> RecordEvent { get; set; }

        /// <summary>
        /// A zero handle means no hook, so this is also false after a failed Start.
        /// </summary>
        public bool IsRecoding => hookHandle != IntPtr.Zero;

        private IntPtr hookHandle = IntPtr.Zero;
        /// <summary>
        /// The delegate is kept in a field so it cannot be collected while native code still calls
        /// it.
        /// </summary>
        private NativeMethods.LowLevelMouseProc hookProc;
        /// <summary>
        /// This is never reset, so ids keep growing across Start and Stop; the first event gets 1.
        /// </summary>
        private ulong recId;
        private uint lastTime;

        /// <summary>
        /// Installs a low-level mouse hook; it must be called from a thread with a message loop.
        /// </summary>
        public bool Start()
        {
            // A second Start keeps the running hook and installs no new one.
            if (IsRecoding)
            {
                return true;
            }

            hookProc = MouseProc;
            // The first recorded event waits the time since Start.
            lastTime = (uint)Environment.TickCount;
            // Thread id 0 hooks mouse input of the whole desktop, not just this process. The call
            // returns zero on failure, which leaves IsRecoding false.
            hookHandle = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, hookProc, NativeMethods.GetModuleHandle(null), 0);
            return IsRecoding;
        }

        public bool Stop()
        {
            if (!IsRecoding)
            {
                return true;
            }

            // The handle is cleared even when unhooking fails, so IsRecoding turns false while the
            // result still reports the failure.
            var result = NativeMethods.UnhookWindowsHookEx(hookHandle);
            hookHandle = IntPtr.Zero;
            return result;
        }

        /// <summary>
        /// Moves are not recorded: each button event keeps its position and a play moves there
        /// first. The wait of a record is the time since the previous recorded event.
        /// </summary>
        private IntPtr MouseProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative nCode must go straight to CallNextHookEx without any processing.
            if (nCode >= 0)
            {
                var data = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
                var flags = ToEventFlags((int)wParam);
                // Only button and wheel messages map to flags. Moves and all others give 0 and are
                // not recorded.
                if (flags != 0)
                {
                    // Unchecked uint subtraction keeps the gap right across the 32-bit wrap of the
                    // tick count: lastTime 4294967000 and time 200 give 496 ms.
                    var record = new LowLevelMouseRecord
                    {
                        Flags = flags,
                        Pt = new System.Drawing.Point(data.pt.X, data.pt.Y),
                        WaitTime = TimeSpan.FromMilliseconds(unchecked(data.time - lastTime)),
                    };
                    switch (flags)
                    {
                        case Mouse32.MOUSEEVENTF.WHEEL:
                        case Mouse32.MOUSEEVENTF.HWHEEL:
                            // The high word is a signed wheel delta, e.g. 0xFF880000 gives -120.
                            record.MouseData = (short)(data.mouseData >> 16);
                            break;
                        case Mouse32.MOUSEEVENTF.XDOWN:
                        case Mouse32.MOUSEEVENTF.XUP:
                            // The high word holds which X button was used.
                            record.MouseData = (int)(data.mouseData >> 16);
                            break;
                    }

                    // The root window under the point and its process id are stored with the
                    // record.
                    var topHwnd = NativeMethods.GetAncestor(NativeMethods.WindowFromPoint(data.pt), NativeMethods.GA_ROOT);
                    NativeMethods.GetWindowThreadProcessId(topHwnd, out var processId);
                    record.TopHwnd = topHwnd;
                    record.ProcessId = processId;
                    // This is updated only for recorded events, so skipped moves count toward the
                    // next wait.
                    lastTime = data.time;

                    RecordEvent?.Invoke(this, new RecordingEventArgs(++recId, record));
                }
            }

            // Every event is passed on, so recording never withholds it from other hooks or the
            // target window.
            return NativeMethods.CallNextHookEx(hookHandle, nCode, wParam, lParam);
        }

        /// <summary>
        /// This maps a hook message to its event flag; 0 means the message is not recorded.
        /// </summary>
        private static Mouse32.MOUSEEVENTF ToEventFlags(int message)
        {
            switch (message)
            {
                case 0x0201: return Mouse32.MOUSEEVENTF.LEFTDOWN;
                case 0x0202: return Mouse32.MOUSEEVENTF.LEFTUP;
                case 0x0204: return Mouse32.MOUSEEVENTF.RIGHTDOWN;
                case 0x0205: return Mouse32.MOUSEEVENTF.RIGHTUP;
                case 0x0207: return Mouse32.MOUSEEVENTF.MIDDLEDOWN;
                case 0x0208: return Mouse32.MOUSEEVENTF.MIDDLEUP;
                case 0x020A: return Mouse32.MOUSEEVENTF.WHEEL;
                case 0x020B: return Mouse32.MOUSEEVENTF.XDOWN;
                case 0x020C: return Mouse32.MOUSEEVENTF.XUP;
                case 0x020E: return Mouse32.MOUSEEVENTF.HWHEEL;
                default: return 0;
            }
        }

        private static class NativeMethods
        {
            internal const int WH_MOUSE_LL = 14;
            internal const uint GA_ROOT = 2;

            internal delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

            [StructLayout(LayoutKind.Sequential)]
            internal struct POINT
            {
                public int X, Y;
            }

            [StructLayout(LayoutKind.Sequential)]
            internal struct MSLLHOOKSTRUCT
            {
                /// <summary>
                /// Field order and types must match the native struct; Sequential keeps this order
                /// when marshaled.
                /// </summary>
                public POINT pt;
                public uint mouseData;
                public uint flags;
                public uint time;
                public IntPtr dwExtraInfo;
            }

            [DllImport("user32.dll", SetLastError = true)]
            internal static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool UnhookWindowsHookEx(IntPtr hhk);

            [DllImport("user32.dll")]
            internal static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

            [DllImport("kernel32.dll")]
            internal static extern IntPtr GetModuleHandle(string lpModuleName);

            [DllImport("user32.dll")]
            internal static extern IntPtr WindowFromPoint(POINT point);

            [DllImport("user32.dll")]
            internal static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

            [DllImport("user32.dll")]
            internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        }

        #endregion IRecordingPlugin
    }
}
