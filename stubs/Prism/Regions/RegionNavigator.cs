// Stand-in for Prism's region navigation service, written for this project from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Common;

namespace Prism.Regions
{
    /// <summary>
    /// Navigation in one region: the active views (and their view models) confirm, an existing
    /// view that claims the navigation is reused or the registered view is created, the old views
    /// get OnNavigatedFrom, the target is added and activated and gets OnNavigatedTo.
    /// </summary>
    internal static class RegionNavigator
    {
        public static void Navigate(Region region, string source, NavigationParameters parameters)
        {
            if (string.IsNullOrEmpty(source))
                throw new ArgumentNullException(nameof(source));

            var context = new NavigationContext(parameters ?? new NavigationParameters());
            var confirmations = new List<IConfirmNavigationRequest>();
            foreach (var view in region.ActiveViews)
                MvvmHelpers.ViewAndViewModelAction<IConfirmNavigationRequest>(view, confirmations.Add);

            Confirm(confirmations, 0, context, () => Complete(region, source, context));
        }

        /// <summary>Asks each in turn; a false answer stops the navigation, an answer may come later.</summary>
        private static void Confirm(IList<IConfirmNavigationRequest> confirmations, int index, NavigationContext context, Action proceed)
        {
            if (index >= confirmations.Count)
            {
                proceed();
                return;
            }

            var answered = false;
            confirmations[index].ConfirmNavigationRequest(context, canNavigate =>
            {
                if (answered)
                    return;
                answered = true;
                if (canNavigate)
                    Confirm(confirmations, index + 1, context, proceed);
            });
        }

        private static void Complete(Region region, string source, NavigationContext context)
        {
            var view = FindTarget(region, source, context);
            if (view == null)
            {
                view = ViewFactory.CreateView(region.Container, source);
                region.Add(view);
            }

            foreach (var active in region.ActiveViews.Where(v => !ReferenceEquals(v, view)))
                MvvmHelpers.ViewAndViewModelAction<INavigationAware>(active, n => n.OnNavigatedFrom(context));

            region.Activate(view);
            MvvmHelpers.ViewAndViewModelAction<INavigationAware>(view, n => n.OnNavigatedTo(context));
        }

        /// <summary>The first view of the registered type for which the view or its view model says IsNavigationTarget.</summary>
        private static object FindTarget(Region region, string source, NavigationContext context)
        {
            var registeredType = ViewFactory.GetRegisteredType(region.Container, source);
            foreach (var view in region.Views)
            {
                if (registeredType != null && view.GetType() != registeredType)
                    continue;

                var isTarget = false;
                MvvmHelpers.ViewAndViewModelAction<INavigationAware>(view, n => isTarget = isTarget || n.IsNavigationTarget(context));
                if (isTarget)
                    return view;
            }
            return null;
        }
    }
}
