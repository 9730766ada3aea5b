// Stand-in for Microsoft.Xaml.Behaviors' Interaction, written for this project from its callers.
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>Attached Behaviors: the element's BehaviorCollection, created on first get and owned by the element.</summary>
    public static class Interaction
    {
        // Registered under another name so the XAML reader goes through GetBehaviors (which
        // creates the collection) instead of reading the property directly.
        private static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction),
                new FrameworkPropertyMetadata(null, OnBehaviorsChanged));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }

        private static void OnBehaviorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is BehaviorCollection oldBehaviors)
                oldBehaviors.Detach();
            if (e.NewValue is BehaviorCollection newBehaviors)
                newBehaviors.Attach(d);
        }
    }
}
