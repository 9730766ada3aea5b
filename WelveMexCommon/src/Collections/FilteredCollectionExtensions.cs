using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace WelveMex.Common.Collections
{
    public static class FilteredCollectionExtensions
    {
        /// <summary>
        /// A read-only collection of the source's items converted and then filtered; it is built
        /// again whenever the source changes.
        /// </summary>
        public static ReadOnlyObservableCollection<TElement> ToFilteredReadOnlyObservableCollection<TSource, TElement>(
            this IEnumerable<TSource> source, Func<TSource, TElement> converter, Func<TElement, bool> filter)
        {
            var items = new ObservableCollection<TElement>();
            void Refresh()
            {
                items.Clear();
                foreach (var item in source.Select(converter).Where(filter))
                    items.Add(item);
            }

            Refresh();
            if (source is INotifyCollectionChanged notify)
                notify.CollectionChanged += (s, e) => Refresh();
            return new ReadOnlyObservableCollection<TElement>(items);
        }
    }
}
