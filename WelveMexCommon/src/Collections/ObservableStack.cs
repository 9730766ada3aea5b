using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace WelveMex.Common.Collections
{
    /// <summary>
    /// A stack that raises CollectionChanged on Push, Pop and Clear.
    /// </summary>
    public class ObservableStack<T> : IEnumerable<T>, INotifyCollectionChanged
    {
        private readonly Stack<T> stack = new Stack<T>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public void Push(T item)
        {
            stack.Push(item);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, 0));
        }

        public T Pop()
        {
            var item = stack.Pop();
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, 0));
            return item;
        }

        public void Clear()
        {
            stack.Clear();
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public IEnumerator<T> GetEnumerator() => stack.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
