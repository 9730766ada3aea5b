/*
 * Holds the settings of one plan-include step in DataContract form: the target plan path, whether
 * it is stored relative to the calling plan, whether a failure lets the caller carry on, and the
 * variable that receives the result. Each setter goes through SetProperty with its own property
 * name.
 */
using System.Runtime.Serialization;
using WelveMex.ClickerAce.Interface.Builtin.Plugin;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;

namespace WelveMex.ClickerAce.Builtin.Plugin.PlanInclude
{
    [DataContract]
    public class PlanIncludeRecord : PluginRecordBase<PlanIncludePlugin>, IPlanIncludeRecord,IVariableParameterPluginRecord
    {
        [DataMember]
        public string PlanFilePath
        {
            get => _planFilePath;
            set => this.SetProperty(ref _planFilePath, value, nameof(PlanFilePath));
        }

        /// <summary>
        /// EmitDefaultValue = false leaves a false value out of the serialized data, so a record
        /// without this element loads as false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool UseRelativePath
        {
            get => _useRelativePath;
            set => this.SetProperty(ref _useRelativePath, value, nameof(UseRelativePath));
        }

        [DataMember(EmitDefaultValue = false)]
        public bool IsFailEvenContinue
        {
            get => _isFailEvenContinue;
            set => this.SetProperty(ref _isFailEvenContinue, value, nameof(IsFailEvenContinue));
        }

        private string _planFilePath;
        private bool _useRelativePath;
        private bool _isFailEvenContinue;
        /// <summary>
        /// Stays null unless continue-on-failure is set; then it names the bool variable that
        /// receives the result.
        /// </summary>
        private VariableParameter _planExecuteResult;

        /// <summary>
        /// プランの実行結果
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public VariableParameter PlanExecuteResult
        {
            get => _planExecuteResult;
            set => SetProperty(ref _planExecuteResult, value, nameof(PlanExecuteResult));
        }
    }
}
