// Stand-in for Prism's IViewsCollection, written for this project from its callers.
using System.Collections.Generic;

namespace Prism.Regions
{
    /// <summary>The views of a region (or its active ones); enumerates a snapshot.</summary>
    public interface IViewsCollection : IEnumerable<object>
    {
        bool Contains(object value);
    }
}
