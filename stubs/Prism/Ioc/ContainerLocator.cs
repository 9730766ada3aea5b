// Stand-in for Prism's ContainerLocator, written for this project from its callers.
namespace Prism.Ioc
{
    /// <summary>The application's container, for the parts that are not built by it (attached properties, a RegionManager made with new).</summary>
    public static class ContainerLocator
    {
        public static IContainerExtension Container { get; private set; }

        public static void SetContainerExtension(IContainerExtension container)
        {
            Container = container;
        }
    }
}
