// Stand-in for Prism's IRegionManager, written for this project from its callers.
namespace Prism.Regions
{
    /// <summary>Holds named regions and navigates them.</summary>
    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        /// <summary>A new, independent manager (for regions scoped to one view).</summary>
        IRegionManager CreateRegionManager();

        void RequestNavigate(string regionName, string source);

        /// <summary>Navigates now, or as soon as a region with that name is registered.</summary>
        void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters);
    }
}
