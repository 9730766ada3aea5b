// Stand-in for Prism's IContainerRegistry, written for this project from its callers.
using System;

namespace Prism.Ioc
{
    /// <summary>Registers types in the application's container.</summary>
    public interface IContainerRegistry
    {
        /// <summary>A new instance on every resolve.</summary>
        IContainerRegistry Register(Type from, Type to);

        /// <summary>A new instance on every resolve of (from, name).</summary>
        IContainerRegistry Register(Type from, Type to, string name);

        /// <summary>One instance, created on first resolve.</summary>
        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry RegisterInstance(Type type, object instance);

        bool IsRegistered(Type type);

        bool IsRegistered(Type type, string name);
    }
}
