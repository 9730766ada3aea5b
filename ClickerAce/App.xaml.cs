using System;
using System.Linq;
using System.Windows;
using WelveMex.ClickerAce.Builtin.Plugin;
using WelveMex.ClickerAce.Core;
using WelveMex.ClickerAce.Interface.Events;
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.ClickerAce.Library.Services;
using WelveMex.ClickerAce.Plugin;
using WelveMex.Common;
using WelveMex.Logging;
using WelveMex.Wpf.Framework;
using WelveMex.Wpf.Framework.Extensions;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using Prism.Services.Dialogs;
using Prism.Unity;

namespace ClickerAce
{
    /// <summary>
    /// The program: settings and log, the modules (the fixed ones and those of the plug-in assemblies),
    /// the main window and the first plan tab.
    /// </summary>
    public partial class App : PrismApplication
    {
        private string[] _args;

        protected override void OnStartup(StartupEventArgs e)
        {
            _args = e.Args;
            // The settings are read before any view model asks for them.
            _ = SettingManager.Instance;
            OsLogger.Info("ClickerAce started.");
            base.OnStartup(e);
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }

        protected override void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
            moduleCatalog.AddModule<FrameworkModule>();
            moduleCatalog.AddModule<ClickerAceCoreModule>();
            moduleCatalog.AddModule<BuiltinPluginModule>();
            // Each plug-in assembly beside the program brings its own module.
            foreach (var moduleType in PluginManager.Instance.Plugins
                .Select(p => p.GetType().Assembly).Distinct()
                .SelectMany(a => a.GetTypes())
                .Where(t => typeof(IModule).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
            {
                moduleCatalog.AddModule(moduleType);
            }
        }

        protected override Window CreateShell() => Container.Resolve<MainWindow>();

        protected override void OnInitialized()
        {
            base.OnInitialized();

            var eventAggregator = Container.Resolve<IEventAggregator>();
            var dialogService = Container.Resolve<IDialogService>();
            // The external-plan step asks for another plan; it plays as a normal run, so the licence check stays.
            eventAggregator.GetEvent<PubSubEvent<ExecutePlanData>>().Subscribe(
                planData => ServiceProgramManager.ExecutePlan(planData, dialogService, eventAggregator, false), true);

            var parameters = new NavigationParameters { { "Plan", OpenFirstPlan(dialogService) } };
            // The switches /AutoPlay, /ExitOnAutoPlay and /ShowAutoPlayMessage [false] after the plan path
            // become the plan tab's auto-play parameters.
            var switches = OsArguments.Parse(_args);
            foreach (var name in new[] { "AutoPlay", "ExitOnAutoPlay", "ShowAutoPlayMessage" })
            {
                if (switches.TryGetValue(name, out var value))
                    parameters.Add(name, value == null || value.IsTrue());
            }
            Container.Resolve<IRegionManager>().RequestNavigate("PlanRegion", "OperationPlanView", parameters);
        }

        /// <summary>
        /// The plan named on the command line before any switch (a bare path, possibly split at its spaces), else a new plan.
        /// </summary>
        private OperationPlan OpenFirstPlan(IDialogService dialogService)
        {
            var words = _args.TakeWhile(a => !a.StartsWith("/")).ToArray();
            if (words.Any())
            {
                var filePath = string.Join(" ", words);
                try
                {
                    return PlanManagers.Instance.Load(filePath).Plan.Value;
                }
                catch (Exception ex)
                {
                    OsLogger.Warn(ex);
                    dialogService.ShowMessageDialog($"操作プラン[{filePath}]を開けませんでした。[{ex.Message}]", "ClickerAce");
                }
            }
            return PlanManagers.Instance.NewPlan().Plan.Value;
        }
    }
}
