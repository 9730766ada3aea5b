using System;
using System.Linq;
using WelveMex.ClickerAce.Interface.Events;
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Exceptions;
using WelveMex.Logging;
using Prism.Events;
using Prism.Services.Dialogs;

namespace ClickerAce
{
    /// <summary>
    /// Runs the plan an "external plan" step asks for (ExecutePlanData), in the step's own play thread
    /// and with its variables, as the Windows service does for its plans; here the plan plays as a
    /// normal (not a service) run, so the licence check stays in force.
    /// </summary>
    internal class ExternalPlanRunner
    {
        private readonly IDialogService _dialogService;
        private readonly IEventAggregator _eventAggregator;

        public ExternalPlanRunner(IDialogService dialogService, IEventAggregator eventAggregator)
        {
            _dialogService = dialogService;
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// SetResultAction always receives the outcome; a failure is thrown to the step, as an
        /// OperationContinueException when the step goes on after a failure.
        /// </summary>
        public void ExecutePlan(ExecutePlanData planData)
        {
            var isSuccess = false;
            try
            {
                var filePath = planData.FilePath;
                if (planData.IsUseRelative)
                {
                    // Relative to the calling plan's file.
                    filePath = new Uri(new Uri(planData.PlanFilePath), planData.FilePath).LocalPath;
                }
                using (var pm = PlanManagers.Instance.Load(filePath, false, false))
                {
                    pm.ExecuteOperationAsync(
                            dialogService: _dialogService,
                            eventAggregator: _eventAggregator,
                            cancellationToken: planData.CancellationToken,
                            variableParameters: planData.VariableParameters)
                        .Wait(planData.CancellationToken);

                    var failOperate = pm.Operations.FirstOrDefault(o => o.PlayFailureException != null);
                    if (failOperate != null)
                    {
                        throw failOperate.PlayFailureException;
                    }
                    isSuccess = true;
                }
            }
            catch (Exception ex)
            {
                OsLogger.Warn(ex);
                if (planData.IsFailEvenContinue)
                {
                    throw new OperationContinueException(new Exception("操作プランでエラーが発生しましたが操作を続行しました。[" + ex.Message + "]", ex));
                }
                throw new Exception("操作プランの実行中にエラーが発生しました。[" + ex.Message + "]", ex);
            }
            finally
            {
                planData.SetResultAction?.Invoke(isSuccess);
            }
        }
    }
}
