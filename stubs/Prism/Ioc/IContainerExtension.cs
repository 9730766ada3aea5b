// Stand-in for Prism's IContainerExtension, written for this project from its callers.
namespace Prism.Ioc
{
    /// <summary>The container seen both for registering and for resolving.</summary>
    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
    }
}
