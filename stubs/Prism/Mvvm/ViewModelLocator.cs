// Stand-in for Prism's ViewModelLocator, written for this project from its callers.
using System.ComponentModel;
using System.Windows;

namespace Prism.Mvvm
{
    /// <summary>Attached AutoWireViewModel: when set to true on a view, its DataContext becomes its located view model.</summary>
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty =
            DependencyProperty.RegisterAttached("AutoWireViewModel", typeof(bool), typeof(ViewModelLocator),
                new PropertyMetadata(false, OnAutoWireViewModelChanged));

        public static void SetAutoWireViewModel(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoWireViewModelProperty, value);
        }

        private static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(e.NewValue is bool wire) || !wire || DesignerProperties.GetIsInDesignMode(d))
                return;

            ViewModelLocationProvider.AutoWireViewModelChanged(d, Bind);
        }

        internal static void Bind(object view, object viewModel)
        {
            if (view is FrameworkElement element)
                element.DataContext = viewModel;
            else if (view is FrameworkContentElement contentElement)
                contentElement.DataContext = viewModel;
        }
    }
}
