// Stand-in for Prism's IContainerProvider, written for this project from its callers.
using System;

namespace Prism.Ioc
{
    /// <summary>Resolves instances from the application's container.</summary>
    public interface IContainerProvider
    {
        object Resolve(Type type);

        object Resolve(Type type, string name);
    }
}
