// Stand-in for Prism's RegisterDialogWindow, written for this project from its callers.
using System.Windows;
using Prism.Services.Dialogs;

namespace Prism.Ioc
{
    /// <summary>
    /// Kept apart from ContainerRegistryExtensions so that registering views does not load WPF's
    /// Window type.
    /// </summary>
    public static class DialogWindowRegistryExtensions
    {
        /// <summary>The window dialogs are hosted in; DialogService uses the one registered without a name and has no default.</summary>
        public static void RegisterDialogWindow<TWindow>(this IContainerRegistry registry, string name = null) where TWindow : Window, IDialogWindow
        {
            if (string.IsNullOrEmpty(name))
                registry.Register(typeof(IDialogWindow), typeof(TWindow));
            else
                registry.Register(typeof(IDialogWindow), typeof(TWindow), name);
        }
    }
}
