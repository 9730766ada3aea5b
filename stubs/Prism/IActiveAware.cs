// Stand-in for Prism's IActiveAware, written for this project from its callers.
using System;

namespace Prism
{
    /// <summary>An object that knows whether it is the active one (the selected tab, for example).</summary>
    public interface IActiveAware
    {
        bool IsActive { get; set; }

        event EventHandler IsActiveChanged;
    }
}
