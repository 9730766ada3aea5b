// Stand-in for Prism's IConfirmNavigationRequest, written for this project from its callers.
using System;

namespace Prism.Regions
{
    /// <summary>An active view or view model that may cancel navigation away from it.</summary>
    public interface IConfirmNavigationRequest : INavigationAware
    {
        /// <summary>Must call continuationCallback once: true goes on with the navigation, false stops it.</summary>
        void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback);
    }
}
