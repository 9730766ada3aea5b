using Microsoft.Xaml.Behaviors;
using System;
using System.Windows;
using System.Windows.Input;

namespace WelveMex.ClickerAce.Core.Views.Operations.Behaviors
{
#nullable enable
    public abstract class DragBehavior<T> : Behavior<T> where T : FrameworkElement
    {
        /// <summary>
        /// Screen position of the press; null means no drag can start until the next single press.
        /// </summary>
        private Point? startPos;
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.PreviewMouseLeftButtonDown += AssociatedObject_PreviewMouseLeftButtonDown;
            AssociatedObject.PreviewMouseMove += AssociatedObject_PreviewMouseMove;
            AssociatedObject.PreviewMouseLeftButtonUp += AssociatedObject_PreviewMouseLeftButtonUp;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.PreviewMouseLeftButtonUp -= AssociatedObject_PreviewMouseLeftButtonUp;
            AssociatedObject.PreviewMouseMove -= AssociatedObject_PreviewMouseMove;
            AssociatedObject.PreviewMouseLeftButtonDown -= AssociatedObject_PreviewMouseLeftButtonDown;
            base.OnDetaching();
        }

        private void AssociatedObject_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement control)
            {
                // ダブルクリック時はドラッグしない
                if (e.ClickCount == 2) startPos = null;
                else startPos = control.PointToScreen(e.GetPosition(control));
            }
            PreviewMouseLeftButtonDownEvent(sender, e);
        }

        private void AssociatedObject_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A release outside the element never reaches ButtonUp here, so a move without the
            // button held cancels the pending drag.
            if (e.LeftButton != MouseButtonState.Pressed) startPos = null;
            if (sender is T control && startPos.HasValue)
            {
                var delta = control.PointToScreen(e.GetPosition(control)) - startPos.Value;
                // Uses the system drag threshold so small jitters during a click do not start a
                // drag.
                if (SystemParameters.MinimumHorizontalDragDistance <= Math.Abs(delta.X) ||
                    SystemParameters.MinimumVerticalDragDistance <= Math.Abs(delta.Y))
                {
                    DragStartEvent(control, e);
                    // Cleared right after starting so a single press begins at most one drag.
                    startPos = null;
                }
            }
        }

        private void AssociatedObject_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the button without moving past the threshold cancels the pending drag.
            startPos = null;
            PreviewMouseLeftButtonUpEvent(sender, e);
        }

        /// <summary>
        /// Override to begin DoDragDrop; called at most once per press.
        /// </summary>
        protected virtual void DragStartEvent(T element, MouseEventArgs e)
        {
        }

        protected virtual void PreviewMouseLeftButtonDownEvent(object? sender, MouseButtonEventArgs e)
        {
        }

        protected virtual void PreviewMouseLeftButtonUpEvent(object? sender, MouseButtonEventArgs e)
        {
        }
    }
#nullable restore
}
