/*
 * Holds the inputs passed to a plugin for one operation run. Record, the test-play flag, the token
 * and the variable values are fixed at construction, while PlanFilePath, EventAggregator and
 * DialogService can be set afterwards; CanNext is always true.
 */
using WelveMex.ClickerAce.Plugin;
using Prism.Services.Dialogs;
using Prism.Events;

using System.Threading;
using System.Collections.Generic;

namespace WelveMex.ClickerAce.Library.Plugins
{
    internal class OperateParameter : IOperateParameter
    {
        public OperateParameter(string planFilePath, IPluginRecord record, bool isTestPlay, CancellationToken cancelToken, IDictionary<string, object> variableParameters)
        {
            PlanFilePath = planFilePath;
            Record = record;
            IsTestPlay = isTestPlay;
            CancelToken = cancelToken;
            // The dictionary is kept by reference, so changes the caller makes to it afterwards
            // are visible through this object.
            VariableParameters = variableParameters;
        }

        public string PlanFilePath { get; set; }
        public IPluginRecord Record { get; }
        public bool CanNext { get { return true; } }
        public bool IsTestPlay { get; }
        public CancellationToken CancelToken { get; }
        public IDictionary<string, object> VariableParameters { get; }
        public IEventAggregator EventAggregator { get; set; }
        public IDialogService DialogService { get; set; }
    }
}
