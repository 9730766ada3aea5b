using System.Collections.Generic;
using System.Threading;
using Prism.Events;
using Prism.Services.Dialogs;

namespace WelveMex.ClickerAce.Plugin
{
    /// <summary>
    /// What a step gets when it is played. Implementations also expose a public PlanFilePath, read by reflection.
    /// </summary>
    public interface IOperateParameter
    {
        IPluginRecord Record { get; }
        bool CanNext { get; }
        bool IsTestPlay { get; }
        CancellationToken CancelToken { get; }

        /// <summary>
        /// The play's variables by name.
        /// </summary>
        IDictionary<string, object> VariableParameters { get; }
        IEventAggregator EventAggregator { get; }
        IDialogService DialogService { get; }
    }
}
