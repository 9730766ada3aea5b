// Stand-in for Prism's IModuleCatalog, written for this project from its callers.
using System;
using System.Collections.Generic;

namespace Prism.Modularity
{
    /// <summary>The modules of the application, in the order they are initialised.</summary>
    public interface IModuleCatalog
    {
        IEnumerable<Type> Modules { get; }

        IModuleCatalog AddModule(Type moduleType);
    }
}
