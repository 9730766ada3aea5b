/*
 * Wraps an IOperateParameter so loop operators can read its record, variables, cancellation token
 * and test-play flag, while subclasses supply the per-pass loop behaviour. Dialog and event
 * services are not forwarded.
 */
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models;
using WelveMex.ClickerAce.Plugin;
using Prism.Services.Dialogs;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Threading;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models
{
    abstract public class AbstractLoopParameter : ILoopParameter, IOperateParameter, IDisposable
    {
        public AbstractLoopParameter( IOperateParameter baseParameter )
        {
            BaseParameter = baseParameter;
        }

        public virtual void Dispose() { }
        /// <summary>
        /// Read by reflection from the wrapped parameter's runtime type, so the interface need not
        /// declare it; yields null when there is no base parameter.
        /// </summary>
        public string PlanFilePath => BaseParameter?.GetType().GetProperty( "PlanFilePath" ).GetValue( BaseParameter ) as string;

        private IOperateParameter BaseParameter { get; }
        public IPluginRecord Record => BaseParameter.Record;
        public LoopGroupRecord LoopRecord => Record as LoopGroupRecord;
        public bool IsTestPlay => BaseParameter.IsTestPlay;
        public CancellationToken CancelToken => BaseParameter.CancelToken;
        public IDictionary<string, object> VariableParameters => BaseParameter.VariableParameters;
        /// <summary>
        /// Both services deliberately return null instead of forwarding to the base parameter.
        /// </summary>
        public IDialogService DialogService => null;
        public IEventAggregator EventAggregator => null;

        public abstract void Prepare();
        public abstract OperationResult Cleanup();
        abstract public bool CanNext { get; }
    }
}
