// Stand-in for ObservableCollections' ObservableDictionary<TKey,TValue>, written for this project from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ObservableCollections
{
    /// <summary>
    /// A thread-safe dictionary that raises CollectionChanged synchronously, inside its lock:
    /// Add for a new key, Replace whenever an existing key is assigned (even with the same value),
    /// Remove with the removed pair, Reset on Clear.
    /// </summary>
    public sealed class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();

        public ObservableDictionary()
        {
        }

        public event NotifyCollectionChangedEventHandler<KeyValuePair<TKey, TValue>> CollectionChanged;

        private object SyncRoot { get; } = new object();

        public TValue this[TKey key]
        {
            get
            {
                lock (SyncRoot)
                    return _dictionary[key];
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_dictionary.TryGetValue(key, out var oldValue))
                    {
                        _dictionary[key] = value;
                        // Only the old pair is sent here; the Replace event of
                        // ObservableCollections also holds the new pair.
                        Raise(NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>>.Replace(new KeyValuePair<TKey, TValue>(key, oldValue)));
                    }
                    else
                    {
                        _dictionary.Add(key, value);
                        // This Add event carries no pair, unlike ObservableCollections, whose Add
                        // event holds the added key and value.
                        Raise(NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>>.Add());
                    }
                }
            }
        }

        public int Count
        {
            get
            {
                lock (SyncRoot)
                    return _dictionary.Count;
            }
        }

        public bool IsReadOnly => false;

        /// <summary>A snapshot of the keys.</summary>
        public ICollection<TKey> Keys
        {
            get
            {
                lock (SyncRoot)
                    return _dictionary.Keys.ToArray();
            }
        }

        /// <summary>A snapshot of the values.</summary>
        public ICollection<TValue> Values
        {
            get
            {
                lock (SyncRoot)
                    return _dictionary.Values.ToArray();
            }
        }

        /// <summary>Throws ArgumentException when the key is already present.</summary>
        public void Add(TKey key, TValue value)
        {
            lock (SyncRoot)
            {
                _dictionary.Add(key, value);
                Raise(NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>>.Add());
            }
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            lock (SyncRoot)
            {
                _dictionary.Clear();
                Raise(NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>>.Reset());
            }
        }

        public bool Remove(TKey key)
        {
            lock (SyncRoot)
            {
                if (!_dictionary.TryGetValue(key, out var oldValue))
                    return false;

                _dictionary.Remove(key);
                Raise(NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>>.Remove(new KeyValuePair<TKey, TValue>(key, oldValue)));
                return true;
            }
        }

        /// <summary>Removes the key only when it holds an equal value.</summary>
        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            lock (SyncRoot)
            {
                if (!_dictionary.TryGetValue(item.Key, out var value) || !EqualityComparer<TValue>.Default.Equals(value, item.Value))
                    return false;

                _dictionary.Remove(item.Key);
                Raise(NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>>.Remove(new KeyValuePair<TKey, TValue>(item.Key, value)));
                return true;
            }
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            lock (SyncRoot)
                return ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).Contains(item);
        }

        public bool ContainsKey(TKey key)
        {
            lock (SyncRoot)
                return _dictionary.ContainsKey(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (SyncRoot)
                return _dictionary.TryGetValue(key, out value);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            lock (SyncRoot)
                ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).CopyTo(array, arrayIndex);
        }

        /// <summary>Enumerates a snapshot taken under the lock.</summary>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            KeyValuePair<TKey, TValue>[] snapshot;
            lock (SyncRoot)
                snapshot = _dictionary.ToArray();
            return ((IEnumerable<KeyValuePair<TKey, TValue>>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void Raise(in NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>> e)
        {
            CollectionChanged?.Invoke(e);
        }
    }
}
