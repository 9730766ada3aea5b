/*
 * Shows an operation plan's flow inside a dialog so that one flow item can be chosen, and returns
 * that item as Value.
 */
using WelveMex.ClickerAce.Core.Models.Operations;
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.Wpf.Framework.ViewModels.Dialogs;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using Unity;

namespace WelveMex.ClickerAce.Core.ViewModels.Dialogs
{
    public class ChooseOperateDialogViewModel : CommonDialogViewModelBase
    {
        public ChooseOperateDialogViewModel(IRegionManager regionManager)
        {
            // A child region manager keeps the flow view's region scoped to this dialog.
            InnerRegionManager = regionManager.CreateRegionManager();
        }

        protected override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);
            // The flow view is handed this dialog's injected PlanState. The item selected there is
            // therefore the one Apply returns from SelectedFlowItem.
            InnerRegionManager.RequestNavigate("RegionCODVFlowView", "OperationFlowView", new NavigationParameters
            {
                { "Plan", parameters.GetValue<OperationPlan>("Plan") },
                { "PlanState", PlanState },
                { "EnableEvents", false }
            });
        }

        [Dependency]
        public OperationPlanState PlanState { get; set; }

        public IRegionManager InnerRegionManager { get; set; }

        protected override IDialogParameters Apply()
        {
            return new DialogParameters
            {
                { "Value", PlanState.SelectedFlowItem.Value }
            };
        }
    }
}
