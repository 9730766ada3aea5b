// Stand-in for ObservableCollections' NotifyCollectionChangedEventArgs<T>, written for this project from its callers.
using System;
using System.Collections.Specialized;

namespace ObservableCollections
{
    /// <summary>
    /// One change of a collection. For a single item, OldItem carries the item that left and
    /// IsSingleItem is true; otherwise OldItems does.
    /// </summary>
    public readonly ref struct NotifyCollectionChangedEventArgs<T>
    {
        public readonly NotifyCollectionChangedAction Action;
        public readonly bool IsSingleItem;
        public readonly T OldItem;
        public readonly ReadOnlySpan<T> OldItems;

        public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, bool isSingleItem,
            T oldItem = default, ReadOnlySpan<T> oldItems = default)
        {
            Action = action;
            IsSingleItem = isSingleItem;
            OldItem = oldItem;
            OldItems = oldItems;
        }

        public static NotifyCollectionChangedEventArgs<T> Add()
        {
            return new NotifyCollectionChangedEventArgs<T>(NotifyCollectionChangedAction.Add, true);
        }

        public static NotifyCollectionChangedEventArgs<T> Remove(T oldItem)
        {
            return new NotifyCollectionChangedEventArgs<T>(NotifyCollectionChangedAction.Remove, true, oldItem);
        }

        public static NotifyCollectionChangedEventArgs<T> Replace(T oldItem)
        {
            return new NotifyCollectionChangedEventArgs<T>(NotifyCollectionChangedAction.Replace, true, oldItem);
        }

        /// <summary>Everything went; single-item form with default items, so handlers dispose nothing.</summary>
        public static NotifyCollectionChangedEventArgs<T> Reset()
        {
            return new NotifyCollectionChangedEventArgs<T>(NotifyCollectionChangedAction.Reset, true);
        }
    }
}
