// Stand-in for Prism's INavigationAware, written for this project from its callers.
namespace Prism.Regions
{
    /// <summary>A view or view model told about navigation in its region.</summary>
    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);

        /// <summary>True when this existing view should be reused for the navigation instead of a new one.</summary>
        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }
}
