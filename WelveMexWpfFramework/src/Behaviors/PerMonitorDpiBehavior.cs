/*
 * Keeps a window's content at the same apparent size when it moves to a monitor with a different
 * DPI. In a per-monitor DPI aware process, Loaded finds the hosting Window (through a
 * ContextMenu's PlacementTarget when needed), records its DPI as the baseline and hooks its window
 * procedure. Each WM_DPICHANGED then gives the associated element a LayoutTransform scaled from
 * that baseline and, except for context menus, resizes the window by the ratio of the new DPI to
 * the previous one. Unloaded and detaching both remove the hook.
 */
using Microsoft.Xaml.Behaviors;
using WelveMex.WinApi;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace WelveMex.Wpf.Framework.Behaviors
{
    /// <summary>
    /// ウインドウのDPIを変更するたびに、ウインドウのサイズを変えないものにするビヘイビア。
    /// </summary>
    public class PerMonitorDpiBehavior : Behavior<FrameworkElement>
    {
        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.Loaded += OnWindowLoaded;
            AssociatedObject.Unloaded += OnWindowClosed;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            // The handlers were added on the associated element, which need not be the window,
            // and the window hook goes with them.
            AssociatedObject.Unloaded -= this.OnWindowClosed;
            AssociatedObject.Loaded -= this.OnWindowLoaded;
            OnWindowClosed(this, EventArgs.Empty);
        }

        private Window TargetWindow { get; set; }
        private HwndSource TargetSource { get; set; }
        private Dpi BaseDpi { get; set; }
        private bool IsContextMenu { get; set; }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // In a process that is not per-monitor aware, no hook is installed, so DPI changes are
            // never handled.
            if (Monitor32.IsPerMonitorDpiAware() == false)
            {
                return;
            }

            var element = AssociatedObject;
            // A context menu has no window of its own in this tree, so the search starts at the
            // element it was opened on and only its transform is adjusted later.
            if (element is ContextMenu menu)
            {
                element = menu.PlacementTarget as FrameworkElement;
                IsContextMenu = true;
            }

            // Walks up the visual tree until a Window is found or the parent becomes null.
            while (element is Window == false)
            {
                if (element == null)
                {
                    break;
                }
                element = VisualTreeHelper.GetParent(element) as FrameworkElement;
            }
            if (element == null)
            {
                return;
            }

            TargetWindow = element as Window;
            var interopHelper = new WindowInteropHelper(TargetWindow);
            // Can be null when the handle has no HwndSource, and then nothing is hooked.
            TargetSource = HwndSource.FromHwnd(interopHelper.Handle);
            if (TargetSource == null)
            {
                return;
            }

            BaseDpi = Monitor32.GetDpiFromWindow(interopHelper.Handle);
            // Makes the first resize compare against the DPI actually measured here, not the
            // Dpi.System default.
            WindowDpi = BaseDpi;

            TargetSource.AddHook(WndProc);
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            TargetSource?.RemoveHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == (int)WindowMessage.WM_DPICHANGED)
            {
                // WM_DPICHANGED carries the X DPI in the low word of wParam and the Y DPI in the
                // high word.
                DpiChanged(new Dpi((uint)wParam.ToInt32() & 0xffff, (uint)wParam.ToInt32() >> 16));
                // Marking the message handled keeps later hooks and WPF's own handling from
                // reacting to it as well.
                handled = true;
            }

            return System.IntPtr.Zero;
        }

        private void DpiChanged(Dpi dpi)
        {
            double scaleX = dpi.ScaleX / BaseDpi.ScaleX;
            double scaleY = dpi.ScaleY / BaseDpi.ScaleY;

            // For example, with a baseline ScaleX of 1.0 and a new one of 1.5, the content is
            // scaled by 1.5; returning to the baseline DPI restores the identity transform.
            AssociatedObject.LayoutTransform = (dpi == BaseDpi) ? Transform.Identity : (new ScaleTransform(scaleX, scaleY));

            if (IsContextMenu == false)
            {
                // Dividing by the previous scale gives the unscaled size, e.g. a width of 900 at
                // ScaleX 1.5 gives 600, which becomes 600 at a new ScaleX of 1.0.
                double width = TargetWindow.Width / WindowDpi.ScaleX;
                double height = TargetWindow.Height / WindowDpi.ScaleY;
                TargetWindow.Width = width * dpi.ScaleX;
                TargetWindow.Height = height * dpi.ScaleY;
            }
            // Stored so the next change is measured from this DPI instead of the baseline.
            WindowDpi = dpi;
        }

        private Dpi WindowDpi { get; set; } = Dpi.System;

        private enum WindowMessage
        {
            WM_DPICHANGED = 0x02E0,
        }
    }
}
