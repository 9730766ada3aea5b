/*
 * When the module initializes, it resolves the region manager, shows the "RibbonMenu" view in the
 * ribbon region and "Recorder" in the content region, then logs a warning for each exception the
 * plugin manager collected while loading plugins.
 */
using System.Linq;
using WelveMex.ClickerAce.Core.Views;
using WelveMex.ClickerAce.Plugin;
using WelveMex.Logging;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;

namespace WelveMex.ClickerAce.Core
{
    public partial class ClickerAceCoreModule :IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {

            var regionManager = containerProvider.Resolve<IRegionManager>();
            // Navigation requests are issued before logging, so plugin load failures do not stop
            // the default views from appearing.
            regionManager.RequestNavigate("RibbonMenu", "RibbonMenu");
            regionManager.RequestNavigate("ContentRegion", "Recorder");

            var pluginLoadExceptions = PluginManager.Instance.PluginLoadExceptionList;
            // The null and empty check keeps a missing exception list from being enumerated.
            if (pluginLoadExceptions is not null && pluginLoadExceptions.Any())
                foreach (var exception in PluginManager.Instance.PluginLoadExceptionList)
                    OsLogger.Warn(exception);
        }
    }
}
