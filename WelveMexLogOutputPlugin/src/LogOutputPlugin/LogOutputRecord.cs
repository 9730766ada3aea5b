/*
 * A data-contract record for one log-output step: the name of the variable holding the log
 * settings, the message text and the level. LogOutputViewModel.Apply creates these records, and
 * LogOutputPlugin.Action uses them.
 */
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.LogOutputPlugin.Commons;
using System.Runtime.Serialization;

namespace WelveMex.LogOutputPlugin
{
    /// <summary>
    /// ログ出力記録クラス
    /// </summary>
    [DataContract]
    public class LogOutputRecord : PluginRecordBase<LogOutputPlugin>, IVariableParameterPluginRecord
    {
        /// <summary>
        /// Must equal the LogSettingVariable.Name of a log-setting step that ran earlier, or Action
        /// throws ArgumentException.
        /// </summary>
        private string _logSettingVariableName;
        private string _logMessage;
        private LogLevel _logLevel;

        /// <summary>
        /// ログ設定使用変数
        /// </summary>
        [DataMember]
        public string LogSettingVariableName
        {
            get => _logSettingVariableName;
            set => SetProperty(ref _logSettingVariableName, value, nameof(LogSettingVariableName));
        }

        /// <summary>
        /// ログメッセージ
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string LogMessage
        {
            // May be null; with EmitDefaultValue = false it is then left out of the serialized
            // form.
            get => _logMessage;
            set => SetProperty(ref _logMessage, value, nameof(LogMessage));
        }

        /// <summary>
        /// ログレベル
        /// </summary>
        [DataMember]
        public LogLevel LogLevel
        {
            get => _logLevel;
            set => SetProperty(ref _logLevel, value, nameof(LogLevel));
        }
    }
}
