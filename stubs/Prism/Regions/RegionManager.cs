// Stand-in for Prism's RegionManager, written for this project from its callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Prism.Ioc;
using Unity;

namespace Prism.Regions
{
    /// <summary>
    /// Holds regions by name and navigates them; a navigation to a region not registered yet waits
    /// for it. The attached RegionName turns a control into a region, registered (once the control
    /// is loaded) with the manager the control sees through the inherited attached RegionManager.
    /// </summary>
    public class RegionManager : IRegionManager
    {
        /// <summary>
        /// The attached RegionName is what turns a control into a region. The control is registered
        /// once it is loaded, with the manager it inherits through RegionManagerProperty.
        /// </summary>
        public static readonly DependencyProperty RegionNameProperty =
            DependencyProperty.RegisterAttached("RegionName", typeof(string), typeof(RegionManager),
                new PropertyMetadata(null, OnRegionNameChanged));

        public static readonly DependencyProperty RegionManagerProperty =
            DependencyProperty.RegisterAttached("RegionManager", typeof(IRegionManager), typeof(RegionManager),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, OnRegionManagerChanged));

        private static readonly DependencyProperty HostedRegionProperty =
            DependencyProperty.RegisterAttached("HostedRegion", typeof(Region), typeof(RegionManager),
                new PropertyMetadata(null));

        private readonly IContainerExtension _container;
        private readonly RegionCollection _regions;
        private readonly Dictionary<string, List<KeyValuePair<string, NavigationParameters>>> _pending =
            new Dictionary<string, List<KeyValuePair<string, NavigationParameters>>>(StringComparer.Ordinal);

        [InjectionConstructor]
        public RegionManager(IContainerExtension container)
        {
            _container = container;
            _regions = new RegionCollection(this);
        }

        public IRegionCollection Regions => _regions;

        internal IContainerProvider Container => _container ?? ContainerLocator.Container;

        public IRegionManager CreateRegionManager()
        {
            return new RegionManager(_container);
        }

        public void RequestNavigate(string regionName, string source)
        {
            RequestNavigate(regionName, source, null);
        }

        public void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters)
        {
            if (string.IsNullOrEmpty(regionName))
                throw new ArgumentNullException(nameof(regionName));

            if (_regions.ContainsRegionWithName(regionName))
            {
                _regions[regionName].RequestNavigate(source, navigationParameters);
                return;
            }

            // This stub queues a navigation to a region that is not registered yet, and
            // OnRegionAdded replays it. Prism instead reports a failed navigation result for it
            // and queues nothing.
            if (!_pending.TryGetValue(regionName, out var queue))
                _pending[regionName] = queue = new List<KeyValuePair<string, NavigationParameters>>();
            queue.Add(new KeyValuePair<string, NavigationParameters>(source, navigationParameters));
        }

        /// <summary>Runs, in order, the navigations that were waiting for this region.</summary>
        internal void OnRegionAdded(IRegion region)
        {
            if (!_pending.TryGetValue(region.Name, out var queue))
                return;

            _pending.Remove(region.Name);
            foreach (var request in queue)
                region.RequestNavigate(request.Key, request.Value);
        }

        public static string GetRegionName(DependencyObject obj)
        {
            return (string)obj.GetValue(RegionNameProperty);
        }

        public static void SetRegionName(DependencyObject obj, string value)
        {
            obj.SetValue(RegionNameProperty, value);
        }

        public static IRegionManager GetRegionManager(DependencyObject obj)
        {
            return (IRegionManager)obj.GetValue(RegionManagerProperty);
        }

        public static void SetRegionManager(DependencyObject obj, IRegionManager value)
        {
            obj.SetValue(RegionManagerProperty, value);
        }

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement host))
                return;

            host.Loaded -= OnHostLoaded;
            host.Loaded += OnHostLoaded;
            TryRegisterRegion(host);
        }

        private static void OnRegionManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement host && !string.IsNullOrEmpty(GetRegionName(host)))
                TryRegisterRegion(host);
        }

        private static void OnHostLoaded(object sender, RoutedEventArgs e)
        {
            TryRegisterRegion((FrameworkElement)sender);
        }

        /// <summary>
        /// Creates the host's region on first need and registers it with the manager the host
        /// sees now, moving it when that manager has changed. Waits for the host to be loaded.
        /// </summary>
        private static void TryRegisterRegion(FrameworkElement host)
        {
            if (!host.IsLoaded || DesignerProperties.GetIsInDesignMode(host))
                return;

            var name = GetRegionName(host);
            var manager = GetRegionManager(host);
            if (string.IsNullOrEmpty(name) || manager == null)
                return;

            // A region keeps the name it was created with.
            var region = (Region)host.GetValue(HostedRegionProperty);
            if (region == null)
            {
                region = CreateRegion(host, name);
                host.SetValue(HostedRegionProperty, region);
            }

            if (ReferenceEquals(region.RegionManager, manager))
                return;

            var previous = region.RegionManager;
            if (previous != null && previous.Regions.ContainsRegionWithName(region.Name)
                && ReferenceEquals(previous.Regions[region.Name], region))
                previous.Regions.Remove(region.Name);

            manager.Regions.Add(region);
        }

        private static Region CreateRegion(FrameworkElement host, string name)
        {
            switch (host)
            {
                case Selector selector:
                    return new SelectorRegion(name, selector);
                case ItemsControl itemsControl:
                    return new ItemsControlRegion(name, itemsControl);
                case ContentControl contentControl:
                    return new ContentControlRegion(name, contentControl);
                default:
                    throw new InvalidOperationException(
                        $"{host.GetType().FullName} cannot host the region '{name}': use a ContentControl, a Selector or an ItemsControl.");
            }
        }
    }
}
