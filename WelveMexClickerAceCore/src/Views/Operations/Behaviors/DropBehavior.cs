using Microsoft.Xaml.Behaviors;
using System.Windows;

namespace WelveMex.ClickerAce.Core.Views.Operations.Behaviors
{
#nullable enable
    /// <summary>
    /// Base for drop targets; subclasses override only the events they need, and only senders of
    /// type T are passed on.
    /// </summary>
    public abstract class DropBehavior<T> : Behavior<T> where T : FrameworkElement
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            // Without AllowDrop the element receives no drag events, so it is set on attach and
            // cleared on detach.
            AssociatedObject.AllowDrop = true;
            AssociatedObject.PreviewDragEnter += AssociatedObject_PreviewDragEnter;
            AssociatedObject.PreviewDragOver += AssociatedObject_PreviewDragOver;
            AssociatedObject.PreviewDragLeave += AssociatedObject_PreviewDragLeave;
            AssociatedObject.PreviewDrop += AssociatedObject_PreviewDrop;
        }

        protected override void OnDetaching()
        {
            // Handlers are removed in reverse order of attaching, and before AllowDrop is cleared.
            AssociatedObject.PreviewDrop -= AssociatedObject_PreviewDrop;
            AssociatedObject.PreviewDragLeave -= AssociatedObject_PreviewDragLeave;
            AssociatedObject.PreviewDragOver -= AssociatedObject_PreviewDragOver;
            AssociatedObject.PreviewDragEnter -= AssociatedObject_PreviewDragEnter;
            AssociatedObject.AllowDrop = false;
            base.OnDetaching();
        }

        private void AssociatedObject_PreviewDragEnter(object sender, DragEventArgs e)
        {
            if (sender is T control)
            {
                PreviewDragEnterEvent(control, e);
            }
        }

        private void AssociatedObject_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (sender is T control)
            {
                PreviewDragOverEvent(control, e);
            }
        }

        private void AssociatedObject_PreviewDragLeave(object sender, DragEventArgs e)
        {
            if (sender is T control)
            {
                PreviewDragLeaveEvent(control, e);
            }
        }

        private void AssociatedObject_PreviewDrop(object sender, DragEventArgs e)
        {
            if (sender is T control)
            {
                PreviewDropEvent(control, e);
            }
        }

        protected virtual void PreviewDragEnterEvent(T element, DragEventArgs e)
        {
        }

        protected virtual void PreviewDragOverEvent(T element, DragEventArgs e)
        {
        }

        protected virtual void PreviewDragLeaveEvent(T element, DragEventArgs e)
        {
        }

        protected virtual void PreviewDropEvent(T element, DragEventArgs e)
        {
        }
    }
#nullable restore
}
