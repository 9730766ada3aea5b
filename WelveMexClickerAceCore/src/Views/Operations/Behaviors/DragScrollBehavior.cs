using WelveMex.ClickerAce.Core.Views.Commons;
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;

namespace WelveMex.ClickerAce.Core.Views.Operations.Behaviors
{
    public class DragScrollBehavior : Behavior<FrameworkElement>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.PreviewDragOver += AssociatedObject_PreviewDragOver;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.PreviewDragOver -= AssociatedObject_PreviewDragOver;
            base.OnDetaching();
        }

        private void AssociatedObject_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Auto-scrolls the first ScrollViewer found under the element while something is
            // dragged near its top or bottom edge.
            if (!(sender is FrameworkElement control)) return;
            var scrollViewer = OsViewUtils.GetAnyChild<ScrollViewer>(control);
            if (scrollViewer is null) return;

            // Within 60 units of either edge each drag-over event scrolls 20; with height 500, y
            // below 60 scrolls up and y above 440 scrolls down.
            var scrollMargin = 60d;
            var yPos = e.GetPosition(control).Y;
            var scrollDelta = 20d;
            if (yPos < scrollMargin)
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - scrollDelta);
            }
            else if (yPos > control.ActualHeight - scrollMargin)
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + scrollDelta);
            }
        }
    }
}
