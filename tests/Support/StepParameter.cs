using System.Collections.Generic;
using System.Threading;
using Prism.Events;
using Prism.Services.Dialogs;
using WelveMex.ClickerAce.Plugin;

namespace WelveMex.Tests.Support
{
    /// <summary>
    /// What a play hands to a step, for calling a step's Action directly (licence-only steps can't be played without a licence).
    /// </summary>
    public class StepParameter : IOperateParameter
    {
        public StepParameter(IPluginRecord record, IDictionary<string, object> variables = null, CancellationToken cancelToken = default)
        {
            Record = record;
            VariableParameters = variables ?? new Dictionary<string, object>();
            CancelToken = cancelToken;
        }

        public string PlanFilePath { get; set; }
        public IPluginRecord Record { get; }
        public bool CanNext => true;
        public bool IsTestPlay => false;
        public CancellationToken CancelToken { get; }
        public IDictionary<string, object> VariableParameters { get; }
        public IEventAggregator EventAggregator { get; } = new EventAggregator();
        public IDialogService DialogService => null;
    }
}
