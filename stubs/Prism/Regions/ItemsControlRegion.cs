// Stand-in for Prism's ItemsControl region adapter, written for this project from its callers.
using System;
using System.Windows.Controls;

namespace Prism.Regions
{
    /// <summary>A region on an ItemsControl: the views are its Items, and all of them are active.</summary>
    public class ItemsControlRegion : Region
    {
        private readonly ItemsControl _host;

        public ItemsControlRegion(string name, ItemsControl host)
            : base(name)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        protected override void OnViewAdded(object view)
        {
            _host.Items.Add(view);
            MarkActive(view);
        }

        protected override void OnViewRemoved(object view)
        {
            _host.Items.Remove(view);
        }

        protected override void ActivateCore(object view)
        {
            MarkActive(view);
        }

        protected override void DeactivateCore(object view)
        {
            throw new InvalidOperationException("Views of an ItemsControl region are always active; remove the view instead.");
        }
    }
}
