// Stand-in for Prism.Unity's container extension, written for this project from its callers.
using System;
using System.Collections.Generic;
using Unity;
using Unity.Lifetime;

namespace Prism.Ioc
{
    /// <summary>IContainerExtension over a Unity container; resolution goes through Unity, so [Dependency] properties are injected.</summary>
    public class UnityContainerExtension : IContainerExtension
    {
        private readonly Dictionary<(Type, string), Type> _namedMappings = new Dictionary<(Type, string), Type>();

        public UnityContainerExtension(IUnityContainer container)
        {
            Instance = container ?? throw new ArgumentNullException(nameof(container));
        }

        private IUnityContainer Instance { get; }

        public IContainerRegistry Register(Type from, Type to)
        {
            Instance.RegisterType(from, to, null, new TransientLifetimeManager());
            return this;
        }

        public IContainerRegistry Register(Type from, Type to, string name)
        {
            Instance.RegisterType(from, to, name, new TransientLifetimeManager());
            if (name != null)
            {
                lock (_namedMappings)
                    _namedMappings[(from, name)] = to;
            }
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type from, Type to)
        {
            Instance.RegisterType(from, to, null, new ContainerControlledLifetimeManager());
            return this;
        }

        public IContainerRegistry RegisterInstance(Type type, object instance)
        {
            Instance.RegisterInstance(type, null, instance, new ContainerControlledLifetimeManager());
            return this;
        }

        public bool IsRegistered(Type type)
        {
            return Instance.IsRegistered(type, null);
        }

        public bool IsRegistered(Type type, string name)
        {
            return Instance.IsRegistered(type, name);
        }

        public object Resolve(Type type)
        {
            // A Unity resolution failure passes straight through here, unlike Prism, which wraps
            // it in ContainerResolutionException.
            return Instance.Resolve(type, null);
        }

        public object Resolve(Type type, string name)
        {
            return Instance.Resolve(type, name);
        }

        /// <summary>The type registered under (from, name) through this extension, or null.</summary>
        public Type GetRegisteredType(Type from, string name)
        {
            lock (_namedMappings)
                return _namedMappings.TryGetValue((from, name), out var to) ? to : null;
        }
    }
}
