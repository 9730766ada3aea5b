// Stand-in for Prism's NavigationContext, written for this project from its callers.
using System;

namespace Prism.Regions
{
    /// <summary>What a navigation request carries to the views involved.</summary>
    public class NavigationContext
    {
        public NavigationContext(NavigationParameters parameters)
        {
            Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        }

        public NavigationParameters Parameters { get; }
    }
}
