// Stand-in for Microsoft.Xaml.Behaviors' Behavior<T>, written for this project from its callers.
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>A behaviour for elements of type T.</summary>
    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior()
            : base(typeof(T))
        {
        }

        protected new T AssociatedObject => (T)base.AssociatedObject;
    }
}
