// Stand-in for Prism's IRegion, written for this project from its callers.
namespace Prism.Regions
{
    /// <summary>A named place in the UI that shows views.</summary>
    public interface IRegion
    {
        string Name { get; }

        IViewsCollection Views { get; }

        IViewsCollection ActiveViews { get; }

        /// <summary>The manager the region is registered with.</summary>
        IRegionManager RegionManager { get; set; }

        void Add(object view);

        void Remove(object view);

        void Activate(object view);

        void Deactivate(object view);

        /// <summary>Shows the view registered under source (reusing an existing one that claims the navigation).</summary>
        void RequestNavigate(string source, NavigationParameters navigationParameters);
    }
}
