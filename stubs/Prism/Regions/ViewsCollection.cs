// Stand-in for Prism's views collection, written for this project from its callers.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Regions
{
    /// <summary>A list of views compared by reference; enumeration works on a copy, so views may be removed while enumerating.</summary>
    internal sealed class ViewsCollection : IViewsCollection
    {
        private readonly List<object> _items = new List<object>();

        public bool Contains(object value)
        {
            return _items.Any(item => ReferenceEquals(item, value));
        }

        public void Add(object view)
        {
            _items.Add(view);
        }

        public void Remove(object view)
        {
            var index = _items.FindIndex(item => ReferenceEquals(item, view));
            if (index >= 0)
                _items.RemoveAt(index);
        }

        public IEnumerator<object> GetEnumerator()
        {
            return ((IEnumerable<object>)_items.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
