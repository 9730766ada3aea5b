// Stand-in for Prism's generic AddModule, written for this project from its callers.
namespace Prism.Modularity
{
    public static class ModuleCatalogExtensions
    {
        public static IModuleCatalog AddModule<T>(this IModuleCatalog catalog) where T : IModule
        {
            return catalog.AddModule(typeof(T));
        }
    }
}
