using WelveMex.ClickerAce.Core.Commands;
using WelveMex.ClickerAce.Core.ViewModels.Dialogs;
using WelveMex.ClickerAce.Core.Views;
using WelveMex.ClickerAce.Core.Views.Dialogs;
using WelveMex.ClickerAce.Core.Views.Dialogs.Window;
using WelveMex.ClickerAce.Core.Views.Operations;
using WelveMex.ClickerAce.Core.Views.Services;
using WelveMex.ClickerAce.Plugin.Commands;
using Prism.Ioc;

namespace WelveMex.ClickerAce.Core
{
    public partial class ClickerAceCoreModule
    {
        /// <summary>
        /// Registers the command hubs every plan tab shares, the views navigated to and the dialogs
        /// under the names the view models show them by.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // As singletons, every resolve gets the same instance.
            containerRegistry.RegisterSingleton<IApplicationCommands, ApplicationCommands>();
            containerRegistry.RegisterSingleton<IOperationCommands, OperationCommands>();
            containerRegistry.RegisterSingleton<IClickerAceCommands, ClickerAceCommandsImplements>();

            // Views are registered under their class names, which navigation requests must use.
            containerRegistry.RegisterForNavigation<RibbonMenu>();
            containerRegistry.RegisterForNavigation<Recorder>();
            containerRegistry.RegisterForNavigation<OperationPlanView>();
            containerRegistry.RegisterForNavigation<OperationFlowView>();

            // Every dialog below is hosted in DialogWindow.
            containerRegistry.RegisterDialogWindow<DialogWindow>();
            // Without an explicit view model, the view model is found by naming convention.
            containerRegistry.RegisterDialog<VersionInfo>();
            containerRegistry.RegisterDialog<LicenseCheckDialog>();
            containerRegistry.RegisterDialog<LicenseViewDialog>();
            // These dialogs name their view model explicitly instead of relying on the naming
            // convention.
            containerRegistry.RegisterDialog<SpeedChangeDialog, SpeedChangeViewModel>();
            containerRegistry.RegisterDialog<ChooseOperateDialog>();
            containerRegistry.RegisterDialog<AddablePluginSelectDialog, AddablePluginSelectViewModel>();
            containerRegistry.RegisterDialog<EditGroupDialog>();
            containerRegistry.RegisterDialog<ServiceRegistrationDialog>();
            containerRegistry.RegisterDialog<ServiceEditDialog>();
        }
    }
}
