// Stand-in for Prism's ViewModelLocationProvider, written for this project from its callers.
using System;
using System.Collections.Generic;
using Prism.Ioc;

namespace Prism.Mvvm
{
    /// <summary>
    /// Finds and builds the view model of a view: an explicit mapping registered for the view type
    /// wins, otherwise the naming convention (X.Views.FooView → X.ViewModels.FooViewModel,
    /// X.Views.Foo → X.ViewModels.FooViewModel) is looked up in the view's own assembly.
    /// </summary>
    public static class ViewModelLocationProvider
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Type> Mappings = new Dictionary<string, Type>(StringComparer.Ordinal);
        private static Func<Type, object> _factory;

        /// <summary>
        /// Replaces the factory that builds view models. By default they are resolved from the
        /// application's container (so constructor and [Dependency] injection apply), or created
        /// with Activator when there is no container.
        /// </summary>
        public static void SetDefaultViewModelFactory(Func<Type, object> factory)
        {
            _factory = factory;
        }

        /// <summary>Maps a view type (its full name) to a view model type; wins over the convention.</summary>
        public static void Register(string viewTypeName, Type viewModelType)
        {
            if (string.IsNullOrEmpty(viewTypeName))
                throw new ArgumentNullException(nameof(viewTypeName));
            if (viewModelType == null)
                throw new ArgumentNullException(nameof(viewModelType));

            lock (Gate)
                Mappings[viewTypeName] = viewModelType;
        }

        /// <summary>The view model type for a view type, or null when none is mapped or found.</summary>
        public static Type GetViewModelType(Type viewType)
        {
            if (viewType == null)
                throw new ArgumentNullException(nameof(viewType));

            lock (Gate)
            {
                if (Mappings.TryGetValue(viewType.ToString(), out var mapped))
                    return mapped;
            }

            var fullName = viewType.FullName;
            if (fullName == null || !fullName.Contains(".Views."))
                return null;

            var viewModelName = fullName.Replace(".Views.", ".ViewModels.");
            viewModelName += viewModelName.EndsWith("View", StringComparison.Ordinal) ? "Model" : "ViewModel";
            return viewType.Assembly.GetType(viewModelName, false);
        }

        /// <summary>Builds a view model instance through the configured factory.</summary>
        public static object CreateViewModel(Type viewModelType)
        {
            var factory = _factory;
            if (factory != null)
                return factory(viewModelType);

            var container = ContainerLocator.Container;
            return container != null ? container.Resolve(viewModelType) : Activator.CreateInstance(viewModelType);
        }

        /// <summary>
        /// Locates and builds the view's view model and hands it to setDataContext. Does nothing
        /// when no view model type is found.
        /// </summary>
        public static void AutoWireViewModelChanged(object view, Action<object, object> setDataContext)
        {
            if (view == null)
                throw new ArgumentNullException(nameof(view));
            if (setDataContext == null)
                throw new ArgumentNullException(nameof(setDataContext));

            var viewModelType = GetViewModelType(view.GetType());
            if (viewModelType == null)
                return;

            setDataContext(view, CreateViewModel(viewModelType));
        }
    }
}
