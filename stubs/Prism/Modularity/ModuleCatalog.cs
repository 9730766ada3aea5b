// Stand-in for Prism's ModuleCatalog, written for this project from its callers.
using System;
using System.Collections.Generic;

namespace Prism.Modularity
{
    /// <summary>An ordered list of module types; adding a type already in it does nothing.</summary>
    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<Type> _modules = new List<Type>();

        public IEnumerable<Type> Modules => _modules.AsReadOnly();

        public IModuleCatalog AddModule(Type moduleType)
        {
            if (moduleType == null)
                throw new ArgumentNullException(nameof(moduleType));
            if (!typeof(IModule).IsAssignableFrom(moduleType) || moduleType.IsAbstract)
                throw new ArgumentException($"{moduleType.FullName} is not a concrete IModule.", nameof(moduleType));

            if (!_modules.Contains(moduleType))
                _modules.Add(moduleType);
            return this;
        }
    }
}
