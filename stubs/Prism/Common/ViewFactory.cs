// Stand-in for Prism's view creation for navigation and dialogs, written for this project from its callers.
using System;
using Prism.Ioc;

namespace Prism.Common
{
    /// <summary>Creates a view registered under a name (RegisterForNavigation / RegisterDialog) and auto-wires its view model.</summary>
    internal static class ViewFactory
    {
        public static object CreateView(IContainerProvider container, string name)
        {
            if (container == null)
                throw new InvalidOperationException("There is no container to resolve views from.");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            // Unity would build a bare object for an unknown name, so the name is checked first.
            if (container is IContainerRegistry registry && !registry.IsRegistered(typeof(object), name))
                throw new InvalidOperationException($"No view is registered under the name '{name}'.");

            var view = container.Resolve(typeof(object), name);
            MvvmHelpers.AutowireViewModel(view);
            return view;
        }

        /// <summary>The view type registered under the name, when the container can tell; otherwise null.</summary>
        public static Type GetRegisteredType(IContainerProvider container, string name)
        {
            return (container as UnityContainerExtension)?.GetRegisteredType(typeof(object), name);
        }
    }
}
