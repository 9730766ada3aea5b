// Stand-in for Prism's NavigationParameters, written for this project from its callers.
using Prism.Common;

namespace Prism.Regions
{
    /// <summary>Values handed to the navigation target; the indexer gives null for a missing key.</summary>
    public class NavigationParameters : ParametersBase
    {
    }
}
