// Stand-in for Microsoft.Xaml.Behaviors' BehaviorCollection, written for this project from its callers.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>An element's behaviours: a behaviour added while the collection has an owner is attached to it, a removed one is detached.</summary>
    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        private readonly List<Behavior> _attached = new List<Behavior>();

        public BehaviorCollection()
        {
            ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
        }

        /// <summary>The element the behaviours are attached to, or null.</summary>
        public DependencyObject AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            if (ReferenceEquals(dependencyObject, AssociatedObject))
                return;

            Detach();
            AssociatedObject = dependencyObject;
            Synchronize();
        }

        public void Detach()
        {
            foreach (var behavior in _attached)
                behavior.Detach();
            _attached.Clear();
            AssociatedObject = null;
        }

        protected override Freezable CreateInstanceCore()
        {
            return new BehaviorCollection();
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Synchronize();
        }

        /// <summary>Detaches what left the collection and attaches what joined it.</summary>
        private void Synchronize()
        {
            var current = this.ToList();
            foreach (var removed in _attached.Where(b => !current.Contains(b)).ToList())
            {
                removed.Detach();
                _attached.Remove(removed);
            }

            if (AssociatedObject == null)
                return;

            foreach (var added in current.Where(b => !_attached.Contains(b)))
            {
                added.Attach(AssociatedObject);
                _attached.Add(added);
            }
        }
    }
}
