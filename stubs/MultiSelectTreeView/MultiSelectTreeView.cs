// Stand-in for the MultiSelectTreeView control, written for this project from its callers.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;

namespace System.Windows.Controls
{
    /// <summary>
    /// A tree whose nodes can be selected together: click selects one node, Ctrl+click toggles a
    /// node, Shift+click selects the range of visible nodes from the last clicked one.
    /// SelectedItems (two-way) holds the selected data items: a bound collection is kept equal to
    /// the selection, and changes made to it select the nodes it holds.
    /// </summary>
    public class MultiSelectTreeView : ItemsControl
    {
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register(nameof(SelectedItems), typeof(IList), typeof(MultiSelectTreeView),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemsChanged));

        private readonly List<object> _selection = new List<object>();
        private MultiSelectTreeViewItem _anchor;
        private bool _synchronizing;

        static MultiSelectTreeView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MultiSelectTreeView),
                new FrameworkPropertyMetadata(typeof(MultiSelectTreeView)));
        }

        public MultiSelectTreeView()
        {
            SetCurrentValue(SelectedItemsProperty, new ObservableCollection<object>());
        }

        public IList SelectedItems
        {
            get => (IList)GetValue(SelectedItemsProperty);
            set => SetValue(SelectedItemsProperty, value);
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
            PrepareContainer((MultiSelectTreeViewItem)element, item);
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (e.Action != NotifyCollectionChangedAction.Add && e.Action != NotifyCollectionChangedAction.Move)
                PruneSelection();
        }

        /// <summary>A new node shows whether its item is selected.</summary>
        internal void PrepareContainer(MultiSelectTreeViewItem container, object item)
        {
            SetIsSelected(container, _selection.Contains(item));
        }

        internal void OnItemClicked(MultiSelectTreeViewItem container)
        {
            var item = ItemOf(container);
            var modifiers = Keyboard.Modifiers;

            if ((modifiers & ModifierKeys.Shift) != 0 && _anchor != null)
            {
                var visible = Containers(this, true).ToList();
                int from = visible.IndexOf(_anchor), to = visible.IndexOf(container);
                if (from >= 0 && to >= 0)
                {
                    Select(visible.Skip(Math.Min(from, to)).Take(Math.Abs(to - from) + 1).Select(ItemOf).ToList());
                    return;
                }
            }

            _anchor = container;
            if ((modifiers & ModifierKeys.Control) != 0)
            {
                var selection = _selection.ToList();
                if (!selection.Remove(item))
                    selection.Add(item);
                Select(selection);
            }
            else
            {
                Select(new List<object> { item });
            }
        }

        /// <summary>IsSelected set on a node from outside (a binding, code) joins or leaves the selection.</summary>
        internal void OnContainerIsSelectedChanged(MultiSelectTreeViewItem container, bool isSelected)
        {
            if (_synchronizing)
                return;

            var item = ItemOf(container);
            if (isSelected == _selection.Contains(item))
                return;

            if (isSelected)
                _selection.Add(item);
            else
                _selection.Remove(item);
            WriteSelectedItems();
        }

        /// <summary>Drops selected items that are no longer in the tree.</summary>
        internal void PruneSelection()
        {
            if (_selection.Count == 0)
                return;

            var present = new HashSet<object>(Items.Cast<object>());
            foreach (var container in Containers(this, false))
                present.UnionWith(container.Items.Cast<object>());

            var kept = _selection.Where(present.Contains).ToList();
            if (kept.Count != _selection.Count)
                Select(kept);
        }

        private void Select(List<object> items)
        {
            _selection.Clear();
            _selection.AddRange(items.Distinct());
            ShowSelection();
            WriteSelectedItems();
        }

        private void ShowSelection()
        {
            foreach (var container in Containers(this, false))
                SetIsSelected(container, _selection.Contains(ItemOf(container)));
        }

        /// <summary>Makes the bound collection's contents equal to the selection.</summary>
        private void WriteSelectedItems()
        {
            var target = SelectedItems;
            if (target == null || target.IsReadOnly || target.IsFixedSize)
                return;

            _synchronizing = true;
            try
            {
                target.Clear();
                foreach (var item in _selection)
                    target.Add(item);
            }
            finally
            {
                _synchronizing = false;
            }
        }

        private void SetIsSelected(MultiSelectTreeViewItem container, bool value)
        {
            if (container.IsSelected == value)
                return;

            _synchronizing = true;
            try
            {
                container.SetCurrentValue(MultiSelectTreeViewItem.IsSelectedProperty, value);
            }
            finally
            {
                _synchronizing = false;
            }
        }

        private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tree = (MultiSelectTreeView)d;
            if (e.OldValue is INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= tree.OnBoundCollectionChanged;
            if (e.NewValue is INotifyCollectionChanged newCollection)
                newCollection.CollectionChanged += tree.OnBoundCollectionChanged;

            tree.WriteSelectedItems();
        }

        /// <summary>A change made to the bound collection by someone else becomes the selection.</summary>
        private void OnBoundCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_synchronizing)
                return;

            _selection.Clear();
            _selection.AddRange(((IEnumerable)sender).Cast<object>().Distinct());
            ShowSelection();
        }

        private static object ItemOf(MultiSelectTreeViewItem container)
        {
            var owner = ItemsControlFromItemContainer(container);
            var item = owner?.ItemContainerGenerator.ItemFromContainer(container);
            return item == null || item == DependencyProperty.UnsetValue ? container : item;
        }

        /// <summary>The generated nodes in display order; with visibleOnly, children of collapsed nodes are skipped.</summary>
        private static IEnumerable<MultiSelectTreeViewItem> Containers(ItemsControl parent, bool visibleOnly)
        {
            for (var i = 0; i < parent.Items.Count; i++)
            {
                if (!(parent.ItemContainerGenerator.ContainerFromIndex(i) is MultiSelectTreeViewItem container))
                    continue;

                yield return container;
                if (!visibleOnly || container.IsExpanded)
                {
                    foreach (var child in Containers(container, visibleOnly))
                        yield return child;
                }
            }
        }
    }
}
