// Stand-in for Prism's IRegionCollection, written for this project from its callers.
using System.Collections.Generic;

namespace Prism.Regions
{
    /// <summary>The regions of one region manager, by name.</summary>
    public interface IRegionCollection : IEnumerable<IRegion>
    {
        /// <summary>Throws KeyNotFoundException when no region has the name.</summary>
        IRegion this[string regionName] { get; }

        bool ContainsRegionWithName(string regionName);

        /// <summary>Registers the region (replacing one of the same name) and runs the navigations waiting for it.</summary>
        void Add(IRegion region);

        bool Remove(string regionName);
    }
}
