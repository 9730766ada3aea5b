/*
 * Holds the persisted settings of one conditional-branch step: the variable to test, the condition
 * type, the comparison target, the regex flag, the bitmap match percentage, the wait time and the
 * failure destination. ConditionalBranchPlugin.CleanupAction reads these to choose Next or
 * Failure.
 */
#pragma warning disable SA1649 // File name should match first type name

namespace WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch
{
    using System;
    using System.Runtime.Serialization;

    using WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch.Enums;
    using WelveMex.ClickerAce.Plugin;
    using WelveMex.ClickerAce.Plugin.Interfaces;
    using WelveMex.ClickerAce.Plugin.Operations;

    [DataContract]
    public class ConditionalBranchRecord : GroupPluginRecordBase<ConditionalBranchPlugin>, IWaitablePluginRecord, IFailurePluginRecord
    {
        /// <inheritdoc/>
        public override GroupType Type => GroupType.FinResult;

        [DataMember]
        public VariableParameter VarConditionValue { get; set; }

        [DataMember]
        public ConditionTypes ConditionType { get; set; }

        [DataMember]
        public string ConditionTargetValue { get; set; }

        [DataMember]
        public bool IsUseRegex { get; set; }

        /// <summary>
        /// Null means no rate was set, and CleanupAction then uses 0.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int? BitmapMatchRate { get; set; }

        /// <inheritdoc/>
        [DataMember(EmitDefaultValue = false)]
        public TimeSpan WaitTime { get; set; }

        /// <inheritdoc/>
        public IOperateInfo FailureTo { get; set; }
    }
}
