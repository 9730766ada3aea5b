using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using WelveMex.ClickerAce.Core.Commands;
using WelveMex.ClickerAce.Library;
using WelveMex.Logging;

namespace ClickerAce
{
    /// <summary>
    /// The main window: the menu and the plan tabs. Closing it asks every plan to close first; it
    /// also keeps AppInfoManager.ClipboardFormats up to date, which Paste follows.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const int WM_CLIPBOARDUPDATE = 0x031D;

        private readonly IApplicationCommands _applicationCommands;

        public MainWindow(IApplicationCommands applicationCommands)
        {
            _applicationCommands = applicationCommands;
            InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // A plan whose close is refused sets Cancel.
            _applicationCommands.Exiting.Execute(e);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source.AddHook(WndProc);
            AddClipboardFormatListener(source.Handle);
            UpdateClipboardFormats();
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_CLIPBOARDUPDATE)
            {
                UpdateClipboardFormats();
            }
            return IntPtr.Zero;
        }

        private static void UpdateClipboardFormats()
        {
            try
            {
                AppInfoManager.Instance.ClipboardFormats = Clipboard.GetDataObject()?.GetFormats();
            }
            catch (ExternalException ex)
            {
                // Another program holds the clipboard; the next update reads it again.
                OsLogger.Warn(ex);
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AddClipboardFormatListener(IntPtr hwnd);
    }
}
