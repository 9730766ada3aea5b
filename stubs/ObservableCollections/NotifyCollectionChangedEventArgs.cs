// Stand-in for ObservableCollections' NotifyCollectionChangedEventArgs<T>, written for this project from its callers.
using System;
using System.Collections.Specialized;

namespace ObservableCollections
{
    /// <summary>
    /// One change of a collection. For a single item, NewItem/OldItem carry it and IsSingleItem is
    /// true; otherwise NewItems/OldItems do.
    /// </summary>
    public readonly ref struct NotifyCollectionChangedEventArgs<T>
    {
        public readonly NotifyCollectionChangedAction Action;
        public readonly bool IsSingleItem;
        public readonly T NewItem;
        public readonly T OldItem;
        public readonly ReadOnlySpan<T> NewItems;
        public readonly ReadOnlySpan<T> OldItems;
        public readonly int NewStartingIndex;
        public readonly int OldStartingIndex;

        public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, bool isSingleItem,
            T newItem = default, T oldItem = default, ReadOnlySpan<T> newItems = default, ReadOnlySpan<T> oldItems = default,
            int newStartingIndex = -1, int oldStartingIndex = -1)
        {
            Action = action;
            IsSingleItem = isSingleItem;
            NewItem = newItem;
            OldItem = oldItem;
            NewItems = newItems;
            OldItems = oldItems;
            NewStartingIndex = newStartingIndex;
            OldStartingIndex = oldStartingIndex;
        }

        public static NotifyCollectionChangedEventArgs<T> Add(T newItem, int newStartingIndex)
        {
            return new NotifyCollectionChangedEventArgs<T>(NotifyCollectionChangedAction.Add, true, newItem: newItem, newStartingIndex: newStartingIndex);
        }

        public static NotifyCollectionChangedEventArgs<T> Remove(T oldItem, int oldStartingIndex)
        {
            return new NotifyCollectionChangedEventArgs<T>(NotifyCollectionChangedAction.Remove, true, oldItem: oldItem, oldStartingIndex: oldStartingIndex);
        }

        public static NotifyCollectionChangedEventArgs<T> Replace(T newItem, T oldItem, int startingIndex)
        {
            return new NotifyCollectionChangedEventArgs<T>(NotifyCollectionChangedAction.Replace, true, newItem, oldItem,
                newStartingIndex: startingIndex, oldStartingIndex: startingIndex);
        }

        /// <summary>Everything went; single-item form with default items, so handlers dispose nothing.</summary>
        public static NotifyCollectionChangedEventArgs<T> Reset()
        {
            return new NotifyCollectionChangedEventArgs<T>(NotifyCollectionChangedAction.Reset, true);
        }
    }
}
