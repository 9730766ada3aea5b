// Stand-in for MultiSelectTreeView's item container, written for this project from its callers.
using System.Collections.Specialized;
using System.Windows.Input;

namespace System.Windows.Controls
{
    /// <summary>A node of a MultiSelectTreeView: a header, an expander and child nodes.</summary>
    public class MultiSelectTreeViewItem : HeaderedItemsControl
    {
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(MultiSelectTreeViewItem),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsSelectedChanged));

        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(MultiSelectTreeViewItem),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        static MultiSelectTreeViewItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MultiSelectTreeViewItem),
                new FrameworkPropertyMetadata(typeof(MultiSelectTreeViewItem)));
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        /// <summary>The tree this node belongs to, or null while it is not in one.</summary>
        public MultiSelectTreeView ParentTreeView
        {
            get
            {
                var parent = ItemsControlFromItemContainer(this);
                while (parent is MultiSelectTreeViewItem item)
                    parent = ItemsControlFromItemContainer(item);
                return parent as MultiSelectTreeView;
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MultiSelectTreeViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is MultiSelectTreeViewItem;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ParentTreeView?.PrepareContainer((MultiSelectTreeViewItem)element, item);
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (e.Action != NotifyCollectionChangedAction.Add && e.Action != NotifyCollectionChangedAction.Move)
                ParentTreeView?.PruneSelection();
        }

        /// <summary>A click on the header selects (Ctrl toggles, Shift selects a range); a double click expands or collapses.</summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.Handled)
                return;
            if (GetTemplateChild("PART_Header") is UIElement header && !header.IsMouseOver)
                return;

            var tree = ParentTreeView;
            if (tree == null)
                return;

            if (e.ClickCount == 2 && HasItems)
                SetCurrentValue(IsExpandedProperty, !IsExpanded);
            else
            {
                Focus();
                tree.OnItemClicked(this);
            }
            e.Handled = true;
        }

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (MultiSelectTreeViewItem)d;
            item.ParentTreeView?.OnContainerIsSelectedChanged(item, (bool)e.NewValue);
        }
    }
}
