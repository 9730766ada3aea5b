/*
 * Holds the settings for one mail-sending step as a data contract: the SMTP source, the To/CC/BCC
 * lists, the subject, the body and the temporary-file options. Every property setter goes through
 * SetProperty from the plugin base, so a change takes the same path whether an editor or
 * deserialization makes it. The obsolete MailTo, MailCc and MailBcc members act only when data is
 * read. Their setters convert old VariableParameter lists into MailAddressData arrays, and their
 * getters return null, so with EmitDefaultValue off only the new members are written back.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using SendMailPlugin.Commons;
using SendMailPlugin.SmtpDefinisions;

namespace SendMailPlugin.SendMail
{
    /// <summary>
    /// 指定されたメールアドレスに指定メールタイトル、本文を送信するプラグインの設定レコード。
    /// </summary>
    [DataContract]
    public class SendMailPluginRecord : PluginRecordBase<SendMailPlugin>, IVariableParameterPluginRecord
    {
        /// <summary>
        /// Kept alongside SmtpSettings; both are skipped during serialization when null, so a
        /// record may carry either, both or neither.
        /// </summary>
        private string _smtpVariableName;
        private SmtpDefinisionsPluginRecord _smtpSettings;
        /// <summary>
        /// The three address arrays may be null after loading, because a missing element leaves the
        /// field unset and the legacy setters pass a null list through.
        /// </summary>
        private MailAddressData[] _sendTo;
        private MailAddressData[] _sendCc;
        private MailAddressData[] _sendBcc;
        private string _subject;
        private string _body;
        /// <summary>
        /// TempType and TempErrorAction omit default values, so an enum at its zero value is not
        /// saved and stays at zero when loaded.
        /// </summary>
        private TempTypes _tempType;
        private string _tempFilePath;
        private string _tempFileName;
        private ErrorActions _tempErrorAction;

        /// <summary>
        /// SMTPプロファイルを格納した変数名
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string SmtpVariableName
        {
            get { return _smtpVariableName; }
            set { this.SetProperty(ref _smtpVariableName, value); }
        }

        /// <summary>
        /// SMTP設定
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public SmtpDefinisionsPluginRecord SmtpSettings
        {
            get { return _smtpSettings; }
            set { this.SetProperty(ref _smtpSettings, value); }
        }

        /// <summary>
        /// メールの宛先
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public MailAddressData[] SendTo
        {
            get { return _sendTo; }
            set { this.SetProperty(ref _sendTo, value); }
        }

        /// <summary>
        /// メールのCC
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public MailAddressData[] SendCc
        {
            get { return _sendCc; }
            set { this.SetProperty(ref _sendCc, value); }
        }

        /// <summary>
        /// メールのBCC
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public MailAddressData[] SendBcc
        {
            get { return _sendBcc; }
            set { this.SetProperty(ref _sendBcc, value); }
        }

        /// <summary>
        /// メールのタイトル
        /// </summary>
        [DataMember]
        public string Subject
        {
            // Subject and Body have no EmitDefaultValue setting, so a null value is still written
            // as an explicit element.
            get { return _subject; }
            set { this.SetProperty(ref _subject, value); }
        }

        /// <summary>
        /// メールの本文
        /// </summary>
        [DataMember]
        public string Body
        {
            get { return _body; }
            set { this.SetProperty(ref _body, value); }
        }

        /// <summary>
        /// 一時ファイルの作成方法
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public TempTypes TempType
        {
            get { return _tempType; }
            set { this.SetProperty(ref _tempType, value); }
        }

        /// <summary>
        /// 一時ファイル作成場所
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string TempFilePath
        {
            get { return _tempFilePath; }
            set { this.SetProperty(ref _tempFilePath, value); }
        }

        /// <summary>
        /// 一時ファイル名
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string TempFileName
        {
            get { return _tempFileName; }
            set { this.SetProperty(ref _tempFileName, value); }
        }

        /// <summary>
        /// 一時ファイルエラー時の挙動
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public ErrorActions TempErrorAction
        {
            get { return _tempErrorAction; }
            set { this.SetProperty(ref _tempErrorAction, value); }
        }

        #region deprecated (旧バージョン互換用)

        /// <summary>
        /// 宛先（旧バージョン互換用・使用非推奨）
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Obsolete]
        public VariableParameter[] MailTo
        {
            get { return null; } // シリアライズされないため常にnullを返す
            set
            {
                // A constant parameter becomes an address built from Value.ToString() and flagged
                // false, and a variable parameter becomes its Name flagged true; for example, a
                // variable parameter named Recipient yields MailAddressData("Recipient", true). A
                // null array sets SendTo to null, going through the same SetProperty path as the
                // normal setter.
                SendTo = value?.Select(v => v.IsConst
                    ? new MailAddressData(v.Value?.ToString(), false)
                    : new MailAddressData(v.Name, true)).ToArray();
            }
        }

        /// <summary>
        /// CC（旧バージョン互換用・使用非推奨）
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Obsolete]
        public VariableParameter[] MailCc
        {
            get { return null; } // シリアライズされないため常にnullを返す
            set
            {
                // Same conversion as MailTo, filling SendCc; a constant whose Value is null
                // produces an address holding null.
                SendCc = value?.Select(v => v.IsConst
                    ? new MailAddressData(v.Value?.ToString(), false)
                    : new MailAddressData(v.Name, true)).ToArray();
            }
        }

        /// <summary>
        /// BCC（旧バージョン互換用・使用非推奨）
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Obsolete]
        public VariableParameter[] MailBcc
        {
            get { return null; } // シリアライズされないため常にnullを返す
            set
            {
                // Same conversion for SendBcc, so each legacy list maps one to one onto its new
                // array in the same order.
                SendBcc = value?.Select(v => v.IsConst
                    ? new MailAddressData(v.Value?.ToString(), false)
                    : new MailAddressData(v.Name, true)).ToArray();
            }
        }

        #endregion
    }
}
