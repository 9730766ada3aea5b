// Stand-in for Prism's ContentControl region adapter, written for this project from its callers.
using System;
using System.Linq;
using System.Windows.Controls;

namespace Prism.Regions
{
    /// <summary>A region on a ContentControl: one active view at a time, shown as its Content.</summary>
    public class ContentControlRegion : Region
    {
        private readonly ContentControl _host;

        public ContentControlRegion(string name, ContentControl host)
            : base(name)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        protected override void OnViewAdded(object view)
        {
        }

        protected override void OnViewRemoved(object view)
        {
            if (ReferenceEquals(_host.Content, view))
                _host.Content = null;
        }

        protected override void ActivateCore(object view)
        {
            foreach (var other in ActiveViews.Where(v => !ReferenceEquals(v, view)))
                DeactivateCore(other);

            _host.Content = view;
            MarkActive(view);
        }

        protected override void DeactivateCore(object view)
        {
            if (ReferenceEquals(_host.Content, view))
                _host.Content = null;
            MarkDeactivated(view);
        }
    }
}
