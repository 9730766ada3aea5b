// Stand-in for Prism's MvvmHelpers, written for this project from its callers.
using System;
using System.Windows;
using Prism.Mvvm;

namespace Prism.Common
{
    /// <summary>Helpers that treat a view and its DataContext (view model) together.</summary>
    public static class MvvmHelpers
    {
        /// <summary>The view if it is a T, otherwise its DataContext if that is a T, otherwise null.</summary>
        public static T GetImplementerFromViewOrViewModel<T>(this object view) where T : class
        {
            if (view is T implementer)
                return implementer;

            return GetDataContext(view) as T;
        }

        /// <summary>Runs the action on the view if it is a T, then on its DataContext if that is a (different) T.</summary>
        public static void ViewAndViewModelAction<T>(object view, Action<T> action) where T : class
        {
            if (view is T viewAsT)
                action(viewAsT);

            if (GetDataContext(view) is T viewModel && !ReferenceEquals(viewModel, view))
                action(viewModel);
        }

        /// <summary>Gives the view its located view model when its DataContext is still null.</summary>
        public static void AutowireViewModel(object view)
        {
            if ((view is FrameworkElement || view is FrameworkContentElement) && GetDataContext(view) == null)
                ViewModelLocationProvider.AutoWireViewModelChanged(view, ViewModelLocator.Bind);
        }

        /// <summary>
        /// The view's own DataContext. One inherited from an ancestor belongs to another view, so
        /// it counts as none.
        /// </summary>
        internal static object GetDataContext(object view)
        {
            if (view is FrameworkElement element)
                return OwnValue(element, FrameworkElement.DataContextProperty);
            if (view is FrameworkContentElement contentElement)
                return OwnValue(contentElement, FrameworkContentElement.DataContextProperty);
            return null;
        }

        private static object OwnValue(DependencyObject d, DependencyProperty property)
        {
            var source = DependencyPropertyHelper.GetValueSource(d, property).BaseValueSource;
            return source == BaseValueSource.Inherited || source == BaseValueSource.Default ? null : d.GetValue(property);
        }
    }
}
