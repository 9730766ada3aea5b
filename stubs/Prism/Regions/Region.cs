// Stand-in for Prism's Region, written for this project from its callers.
using System;
using Prism.Common;
using Prism.Ioc;

namespace Prism.Regions
{
    /// <summary>
    /// Views and active views of a region. Subclasses mirror them on the host control. Activation
    /// sets IActiveAware.IsActive on the view and its view model; a deactivated view whose
    /// KeepAlive (view or view model) is false is removed.
    /// </summary>
    public abstract class Region : IRegion
    {
        private readonly ViewsCollection _views = new ViewsCollection();
        private readonly ViewsCollection _activeViews = new ViewsCollection();

        protected Region(string name)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public string Name { get; }

        public IRegionManager RegionManager { get; set; }

        public IViewsCollection Views => _views;

        public IViewsCollection ActiveViews => _activeViews;

        /// <summary>The container views are resolved from: the manager's, else the application's.</summary>
        protected internal IContainerProvider Container =>
            (RegionManager as RegionManager)?.Container ?? ContainerLocator.Container;

        public void Add(object view)
        {
            if (view == null)
                throw new ArgumentNullException(nameof(view));
            if (_views.Contains(view))
                return;

            _views.Add(view);
            OnViewAdded(view);
        }

        public void Remove(object view)
        {
            if (!_views.Contains(view))
                return;

            if (_activeViews.Contains(view))
                MarkInactive(view);
            _views.Remove(view);
            OnViewRemoved(view);
        }

        public void Activate(object view)
        {
            if (!_views.Contains(view))
                throw new ArgumentException("The view is not in the region; add it first.", nameof(view));

            ActivateCore(view);
        }

        public void Deactivate(object view)
        {
            if (_activeViews.Contains(view))
                DeactivateCore(view);
        }

        public void RequestNavigate(string source, NavigationParameters navigationParameters)
        {
            RegionNavigator.Navigate(this, source, navigationParameters);
        }

        /// <summary>Mirrors an added view on the host.</summary>
        protected abstract void OnViewAdded(object view);

        /// <summary>Mirrors a removed view on the host.</summary>
        protected abstract void OnViewRemoved(object view);

        protected abstract void ActivateCore(object view);

        protected abstract void DeactivateCore(object view);

        /// <summary>Records the view as active and sets IsActive on it and its view model.</summary>
        protected void MarkActive(object view)
        {
            if (!_views.Contains(view) || _activeViews.Contains(view))
                return;

            _activeViews.Add(view);
            MvvmHelpers.ViewAndViewModelAction<IActiveAware>(view, a => a.IsActive = true);
        }

        /// <summary>Records the view as inactive, clears IsActive, and removes it when it is not to be kept alive.</summary>
        protected void MarkDeactivated(object view)
        {
            if (!_activeViews.Contains(view))
                return;

            MarkInactive(view);
            if (!KeepAlive(view))
                Remove(view);
        }

        private void MarkInactive(object view)
        {
            _activeViews.Remove(view);
            MvvmHelpers.ViewAndViewModelAction<IActiveAware>(view, a => a.IsActive = false);
        }

        private static bool KeepAlive(object view)
        {
            var keepAlive = true;
            MvvmHelpers.ViewAndViewModelAction<IRegionMemberLifetime>(view, l => keepAlive &= l.KeepAlive);
            return keepAlive;
        }
    }
}
