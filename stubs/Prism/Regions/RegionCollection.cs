// Stand-in for Prism's region collection, written for this project from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Regions
{
    /// <summary>The regions of one RegionManager; adding a region runs the navigations queued for its name.</summary>
    internal sealed class RegionCollection : IRegionCollection
    {
        private readonly RegionManager _owner;
        private readonly List<IRegion> _regions = new List<IRegion>();

        public RegionCollection(RegionManager owner)
        {
            _owner = owner;
        }

        public IRegion this[string regionName] =>
            Find(regionName) ?? throw new KeyNotFoundException($"The region manager does not contain the region '{regionName}'.");

        public bool ContainsRegionWithName(string regionName)
        {
            return Find(regionName) != null;
        }

        public void Add(IRegion region)
        {
            if (region == null)
                throw new ArgumentNullException(nameof(region));

            // A region with the same name is replaced here, while Prism throws ArgumentException
            // instead.
            var existing = Find(region.Name);
            if (existing != null)
                _regions.Remove(existing);
            _regions.Add(region);
            region.RegionManager = _owner;
            _owner.OnRegionAdded(region);
        }

        public bool Remove(string regionName)
        {
            var region = Find(regionName);
            if (region == null)
                return false;

            _regions.Remove(region);
            if (ReferenceEquals(region.RegionManager, _owner))
                region.RegionManager = null;
            return true;
        }

        public IEnumerator<IRegion> GetEnumerator()
        {
            return ((IEnumerable<IRegion>)_regions.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private IRegion Find(string regionName)
        {
            return _regions.FirstOrDefault(r => string.Equals(r.Name, regionName, StringComparison.Ordinal));
        }
    }
}
