// Stand-in for Prism.Unity's PrismApplication, written for this project from its callers.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Unity;

namespace Prism.Unity
{
    /// <summary>
    /// Application base: builds the Unity container with Prism's services, lets the application
    /// and its modules register types, creates the shell (which gets the application's region
    /// manager), initialises the modules and shows the shell.
    /// </summary>
    public abstract class PrismApplication : Application
    {
        private IContainerExtension _containerExtension;
        private ModuleInitializer _moduleInitializer;

        protected IContainerProvider Container => _containerExtension;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var unityContainer = new UnityContainer();
            var containerExtension = new UnityContainerExtension(unityContainer);
            _containerExtension = containerExtension;
            ContainerLocator.SetContainerExtension(containerExtension);
            ViewModelLocationProvider.SetDefaultViewModelFactory(type => containerExtension.Resolve(type));

            // Unity resolves IUnityContainer itself, so it is not registered again.
            containerExtension.RegisterInstance<IContainerExtension>(containerExtension);
            containerExtension.RegisterInstance<IContainerProvider>(containerExtension);
            containerExtension.RegisterInstance<IContainerRegistry>(containerExtension);
            containerExtension.RegisterSingleton<IEventAggregator, EventAggregator>();
            containerExtension.RegisterSingleton<IRegionManager, RegionManager>();
            containerExtension.RegisterSingleton<IDialogService, DialogService>();

            var moduleCatalog = CreateModuleCatalog();
            containerExtension.RegisterInstance(moduleCatalog);

            RegisterTypes(containerExtension);
            ConfigureModuleCatalog(moduleCatalog);

            _moduleInitializer = new ModuleInitializer(containerExtension);
            _moduleInitializer.RegisterTypes(moduleCatalog);

            var shell = CreateShell();
            if (shell != null)
            {
                RegionManager.SetRegionManager(shell, containerExtension.Resolve<IRegionManager>());
                MainWindow = shell;
            }

            _moduleInitializer.OnInitialized();
            OnInitialized();
        }

        protected virtual IModuleCatalog CreateModuleCatalog()
        {
            return new ModuleCatalog();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
        }

        protected abstract Window CreateShell();

        /// <summary>Runs after the modules are initialised; shows the main window.</summary>
        protected virtual void OnInitialized()
        {
            MainWindow?.Show();
        }
    }
}
