/*
 * A data-contract record that holds the settings for one log setup: file path, title, output
 * level, column patterns, optional delimiters, date format, encoding, and the variable that names
 * the setup. Every property setter passes through the base class's SetProperty with its own
 * property name. LogSettingPlugin.Action reads this record, wraps it in a new PluginLogging and
 * stores that object in the run's variables under LogSettingVariable.Name, where LogOutputPlugin
 * later looks it up by name.
 */
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.LogOutputPlugin;
using WelveMex.LogOutputPlugin.Commons;
using System.Runtime.Serialization;

namespace WelveMex.ClickerAce.Builtin.Plugin.PlanInclude 
{
    /// <summary>
    /// ログ設定記録クラス
    /// </summary>
    [DataContract]
    public class LogSettingRecord : PluginRecordBase<LogSettingPlugin>, IVariableParameterPluginRecord
    {
        /// <summary>
        /// Backing fields for the data-member properties below; each one is assigned only through
        /// its property's SetProperty call.
        /// </summary>
        private string _logFilePath;
        private string _logTitle;
        private LogLevel _logLevel;
        private PatternColumns[] _logPatterns;
        private string _columnDelimiter;
        private string _logDateFormat;
        /// <summary>
        /// Nullable, so "no encoding chosen" stays distinct from any numeric value; with
        /// EmitDefaultValue = false a null is left out of the serialized form.
        /// </summary>
        private int? _logEncoding;
        private string _rowDelimiter;
        /// <summary>
        /// Its Name is the key LogSettingPlugin.Action stores under, so it must be set before that
        /// step runs; a null here makes the Name access in Action throw.
        /// </summary>
        private VariableParameter _logSettingVariable;

        /// <summary>
        /// ログファイルパス
        /// </summary>
        [DataMember]
        public string LogFilePath
        {
            get => _logFilePath;
            set => SetProperty(ref _logFilePath, value, nameof(LogFilePath));
        }

        /// <summary>
        /// ログタイトル
        /// </summary>
        [DataMember]
        public string LogTitle
        {
            get => _logTitle;
            set => SetProperty(ref _logTitle, value, nameof(LogTitle));
        }

        /// <summary>
        /// 出力ログレベル
        /// </summary>
        [DataMember]
        public LogLevel OutputLogLevel
        {
            get => _logLevel;
            set => SetProperty(ref _logLevel, value, nameof(OutputLogLevel));
        }

        /// <summary>
        /// ログ出力パターンリスト
        /// </summary>
        [DataMember]
        public PatternColumns[] LogPatterns
        {
            get => _logPatterns;
            set => SetProperty(ref _logPatterns, value, nameof(LogPatterns));
        }

        /// <summary>
        /// カラムデリミタ
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ColumnDelimiter
        {
            // This and the following optional members are not written out when null, and
            // serialized data without them deserializes with the field left null.
            get => _columnDelimiter;
            set => SetProperty(ref _columnDelimiter, value, nameof(ColumnDelimiter));
        }

        /// <summary>
        /// ログ出力時の日付フォーマット
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string LogDateFormat
        {
            get => _logDateFormat;
            set => SetProperty(ref _logDateFormat, value, nameof(LogDateFormat));
        }

        /// <summary>
        /// ログ出力時のエンコーディング
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int? LogEncoding
        {
            get => _logEncoding;
            set => SetProperty(ref _logEncoding, value, nameof(LogEncoding));
        }

        /// <summary>
        /// ログ出力時のローデリミタ
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string RowDelimiter
        {
            get => _rowDelimiter;
            set => SetProperty(ref _rowDelimiter, value, nameof(RowDelimiter));
        }

        /// <summary>
        /// ログ設定使用変数
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public VariableParameter LogSettingVariable
        {
            get => _logSettingVariable;
            set => SetProperty(ref _logSettingVariable, value, nameof(LogSettingVariable));
        }
    }
}
