// Stand-in for Prism's Selector region adapter, written for this project from its callers.
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Prism.Regions
{
    /// <summary>
    /// A region on a Selector (a TabControl, for example): the views are its Items and the selected
    /// item is the active view, so changing the selection activates and deactivates views.
    /// </summary>
    public class SelectorRegion : Region
    {
        private readonly Selector _host;

        public SelectorRegion(string name, Selector host)
            : base(name)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _host.SelectionChanged += OnSelectionChanged;
        }

        protected override void OnViewAdded(object view)
        {
            _host.Items.Add(view);
        }

        protected override void OnViewRemoved(object view)
        {
            _host.Items.Remove(view);
        }

        protected override void ActivateCore(object view)
        {
            // Selecting raises SelectionChanged, which does the bookkeeping; this covers a view that
            // was already selected.
            _host.SelectedItem = view;
            foreach (var other in ActiveViews.Where(v => !ReferenceEquals(v, view)))
                MarkDeactivated(other);
            MarkActive(view);
        }

        protected override void DeactivateCore(object view)
        {
            if (ReferenceEquals(_host.SelectedItem, view))
                _host.SelectedItem = null;
            MarkDeactivated(view);
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles: selectors inside the views raise it too.
            if (!ReferenceEquals(e.OriginalSource, _host))
                return;

            foreach (var removed in e.RemovedItems)
                MarkDeactivated(removed);
            foreach (var added in e.AddedItems)
                MarkActive(added);
        }
    }
}
