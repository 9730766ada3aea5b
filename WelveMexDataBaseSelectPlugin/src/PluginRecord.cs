/*
 * Holds the settings of one data-output step and is serialized as a DataContract. Each property
 * stores its value through the base SetProperty. Plugin.Action reads these settings when the step
 * runs.
 */
using System.Runtime.Serialization;
using WelveMex.ClickerAce.Plugin;
using WelveMex.DataBaseSelectPlugin.Constants;
using WelveMex.Validator;

namespace WelveMex.DataBaseSelectPlugin
{
    /// <summary>
    /// プラグインの設定情報
    /// </summary>
    [DataContract]
    public class PluginRecord : PluginRecordBase<Plugin>
    {
        /// <summary>
        /// Holds the name of a scenario variable, not a connection string. That variable must
        /// contain an open DbConnection.
        /// </summary>
        private string _dbDefinition;
        /// <summary>
        /// データベース接続情報変数名
        /// </summary>
        [DataMember]
        public string DbDefinision
        {
            get => _dbDefinition;
            set => SetProperty(ref _dbDefinition, value);
        }

        /// <summary>
        /// Variable references are expanded before the text becomes the command text.
        /// </summary>
        private string _sqlText;
        /// <summary>
        /// 実行するSQL文
        /// </summary>
        [DataMember]
        public string SqlText
        {
            get => _sqlText;
            set => SetProperty(ref _sqlText, value);
        }

        /// <summary>
        /// Passed to CommandTimeout, so the unit is seconds. It is ignored when TimeoutUnlimited is
        /// true, which forces 0.
        /// </summary>
        private int _sqlTimeout;
        /// <summary>
        /// SQLタイムアウト
        /// </summary>
        [DataMember]
        public int SqlTimeout
        {
            get => _sqlTimeout;
            set => SetProperty(ref _sqlTimeout, value);
        }

        /// <summary>
        /// EmitDefaultValue false leaves false out of the serialized form. A missing member reads
        /// back as false, so SqlTimeout applies.
        /// </summary>
        private bool _timeoutUnlimited;
        /// <summary>
        /// タイムアウト無制限フラグ
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool TimeoutUnlimited
        {
            get => _timeoutUnlimited;
            set => SetProperty(ref _timeoutUnlimited, value);
        }

        /// <summary>
        /// May contain variable references. After expansion it must be an absolute, normalized path
        /// in an existing folder.
        /// </summary>
        private string _outputFilePath;
        [DataMember]    
        public string OutputFilePath
        {
          get => _outputFilePath;
          set => SetProperty(ref _outputFilePath, value);
        }

        /// <summary>
        /// Only Excel and Csv produce a file. Any other value makes the step write nothing.
        /// </summary>
        private OutputFormats _outputFormat;
        /// <summary>
        /// 出力形式
        /// </summary>
        [DataMember]
        public OutputFormats OutputFormat
        {
            get => _outputFormat;
            set => SetProperty(ref _outputFormat, value);
        }

        private bool _isWriteHeader;
        /// <summary>
        /// ヘッダー出力フラグ
        /// </summary>
        [DataMember]
        public bool IsWriteHeader
        {
            get => _isWriteHeader;
            set => SetProperty(ref _isWriteHeader, value);
        }

        /// <summary>
        /// Used only for CSV. Null is left out when serialized and selects Encoding.Default.
        /// </summary>
        private int? _fileEncodingCodePage;
        /// <summary>
        /// 書き込みエンコードID
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int? FileEncodingCodePage
        {
            get => _fileEncodingCodePage;
            set => SetProperty(ref _fileEncodingCodePage, value);
        }

        /// <summary>
        /// Used only for CSV. Null falls back to CRLF; any other string is written verbatim after
        /// every header and data line.
        /// </summary>
        private string _newLineCode;
        /// <summary>
        /// ファイル書き込み時の改行コード
        /// CRLF改行： \r\n
        /// LF改行： \n
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string NewLineCode
        {
            get => _newLineCode;
            set => SetProperty(ref _newLineCode, value);
        }  
    }
}
