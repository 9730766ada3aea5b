// Stand-in for Prism's module manager, written for this project from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Ioc;

namespace Prism.Modularity
{
    /// <summary>
    /// Builds the catalog's modules through the container, in catalog order, and runs their two
    /// phases: RegisterTypes for all of them, then (later) OnInitialized for all of them.
    /// </summary>
    public class ModuleInitializer
    {
        private readonly IContainerExtension _container;
        private readonly List<IModule> _modules = new List<IModule>();
        private int _initializedCount;

        public ModuleInitializer(IContainerExtension container)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        /// <summary>Creates each module not created yet and calls its RegisterTypes.</summary>
        public void RegisterTypes(IModuleCatalog catalog)
        {
            var created = new List<IModule>();
            foreach (var moduleType in catalog.Modules)
            {
                if (_modules.Any(m => m.GetType() == moduleType))
                    continue;
                var module = (IModule)_container.Resolve(moduleType);
                _modules.Add(module);
                created.Add(module);
            }

            foreach (var module in created)
                module.RegisterTypes(_container);
        }

        /// <summary>Calls OnInitialized, in catalog order, on every module not initialised yet.</summary>
        public void OnInitialized()
        {
            while (_initializedCount < _modules.Count)
                _modules[_initializedCount++].OnInitialized(_container);
        }
    }
}
