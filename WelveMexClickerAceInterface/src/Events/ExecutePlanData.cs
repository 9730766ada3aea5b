/*
 * Carries the arguments for running a plan: paths, a relative-path flag, a cancellation token, a
 * continue-on-failure flag, variables and an optional result callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace WelveMex.ClickerAce.Interface.Events
{
    /// <summary>
    /// 실행 데이터: Plugin에서 DelegateRecord에서 사용됨
    /// </summary>
    public class ExecutePlanData
    {
        /// <summary>
        /// setResultAction defaults to null, so SetResultAction may be null unless it is assigned
        /// later through its setter.
        /// </summary>
        public ExecutePlanData(
            string filePath, string planFilePath, bool isUseRelative, CancellationToken cancellationToken,
            bool isFailEvenContinue, IDictionary<string, object> variableParameters, Action<bool> setResultAction = null)
        {
            FilePath = filePath;
            PlanFilePath = planFilePath;
            IsUseRelative = isUseRelative;
            CancellationToken = cancellationToken;
            IsFailEvenContinue = isFailEvenContinue;
            VariableParameters = variableParameters;
            SetResultAction = setResultAction;
        }

        public string FilePath { get; }

        public string PlanFilePath { get; }

        /// <summary>
        /// The dictionary reference is stored as given, not copied, so later changes made by the
        /// caller show up here.
        /// </summary>
        public IDictionary<string, object> VariableParameters { get; }

        public bool IsUseRelative { get; }

        public CancellationToken CancellationToken { get; }

        public bool IsFailEvenContinue { get; }

        /// <summary>
        /// SetResultAction is the only member with a setter; every other value is fixed by the
        /// constructor.
        /// </summary>
        public Action<bool> SetResultAction { get; set; }
    }
}
