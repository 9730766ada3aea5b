using System.Windows;
using Prism.Ioc;
using WelveMex.Wpf.Framework.DependencyInjections;
using WelveMex.Wpf.Framework.Services;
using WelveMex.Wpf.Framework.Views.Dialogs;

namespace WelveMex.Wpf.Framework;

public partial class FrameworkModule
{
    /// <summary>
    /// Registers the message dialogs that DialogServiceExtensions shows by name, and the services
    /// ViewModelBase injects.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterDynamicDialog<MessageDialog>();
        containerRegistry.RegisterDynamicDialog<CheckableMessageDialog>();

        containerRegistry.RegisterSingleton<ICommonDialogService, CommonDialogService>();
        // Modules register on the UI thread, so this is the application's dispatcher.
        containerRegistry.RegisterInstance<IDispatcherWrapper>(new DispatcherWrapper(Application.Current.Dispatcher));
    }
}
