// Stand-in for Microsoft.Xaml.Behaviors' Behavior, written for this project from its callers.
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// Something attached to one element. It is a Freezable (Animatable) held in the element's
    /// BehaviorCollection, so bindings on its dependency properties see the element's DataContext.
    /// </summary>
    public abstract class Behavior : Animatable
    {
        private readonly Type _associatedType;
        private DependencyObject _associatedObject;

        internal Behavior(Type associatedType)
        {
            _associatedType = associatedType;
        }

        /// <summary>The element the behaviour is attached to, or null.</summary>
        protected DependencyObject AssociatedObject => _associatedObject;

        public void Attach(DependencyObject dependencyObject)
        {
            if (ReferenceEquals(dependencyObject, _associatedObject))
                return;
            if (_associatedObject != null)
                throw new InvalidOperationException("The behavior is already attached to another element.");
            if (dependencyObject != null && !_associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException(
                    $"{GetType().Name} can only be attached to a {_associatedType.Name}, not to a {dependencyObject.GetType().Name}.");

            _associatedObject = dependencyObject;
            if (dependencyObject != null)
                OnAttached();
        }

        /// <summary>Runs OnDetaching while AssociatedObject is still set, then clears it.</summary>
        public void Detach()
        {
            if (_associatedObject == null)
                return;

            OnDetaching();
            _associatedObject = null;
        }

        /// <summary>Runs after AssociatedObject is set.</summary>
        protected virtual void OnAttached()
        {
        }

        /// <summary>Runs before AssociatedObject is cleared; remove handlers here.</summary>
        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }
}
