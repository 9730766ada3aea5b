// Stand-in for Prism's registration extensions (types, navigation views, dialogs), written for this project from its callers.
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace Prism.Ioc
{
    /// <summary>
    /// Generic registrations, plus views for navigation and dialogs. Both kinds of view are
    /// registered the same way, as object under their name (default: the type's Name), so the
    /// dialog service also finds views registered for navigation.
    /// </summary>
    public static class ContainerRegistryExtensions
    {
        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
        {
            return registry.RegisterSingleton(typeof(TFrom), typeof(TTo));
        }

        public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry registry, T instance)
        {
            return registry.RegisterInstance(typeof(T), instance);
        }

        public static void RegisterForNavigation(this IContainerRegistry registry, System.Type viewType, string name)
        {
            registry.Register(typeof(object), viewType, string.IsNullOrEmpty(name) ? viewType.Name : name);
        }

        public static void RegisterForNavigation<TView>(this IContainerRegistry registry, string name = null)
        {
            registry.RegisterForNavigation(typeof(TView), name);
        }

        public static void RegisterDialog<TView>(this IContainerRegistry registry, string name = null)
        {
            registry.RegisterForNavigation(typeof(TView), name);
        }

        public static void RegisterDialog<TView, TViewModel>(this IContainerRegistry registry, string name = null) where TViewModel : IDialogAware
        {
            ViewModelLocationProvider.Register(typeof(TView).ToString(), typeof(TViewModel));
            registry.RegisterForNavigation(typeof(TView), name);
        }
    }
}
