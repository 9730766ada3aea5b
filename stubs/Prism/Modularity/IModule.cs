// Stand-in for Prism's IModule, written for this project from its callers.
using Prism.Ioc;

namespace Prism.Modularity
{
    /// <summary>A part of the application: first registers its types, then initialises once all modules have registered.</summary>
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }
}
