using System.Runtime.Serialization;
using MailKit.Security;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using SendMailPlugin.Commons;
using SendMailPlugin.SmtpDefinisions.Providers;

namespace SendMailPlugin.SmtpDefinisions
{
    /// <summary>
    /// メール送信に使うSMTPサーバの設定レコード。
    /// </summary>
    [DataContract]
    public class SmtpDefinisionsPluginRecord : PluginRecordBase<SmtpDefinisionsPlugin>, IVariableParameterPluginRecord
    {
        /// <summary>
        /// Every data member uses EmitDefaultValue = false. A default value (null, 0 or the first
        /// enum member) is left out when saved and reads back as that default.
        /// </summary>
        private SmtpAuthTypes _authType;
        private string _smtpMailaddress;
        private string _smtpHost;
        private int _smtpPort;
        private SecureSocketOptions _smtpSecureSocketOptions;
        private string _smtpUser;
        private string _smtpPassword;
        private VariableParameter _smtpSettings;
        /// <summary>
        /// This is not a data member. It is built on the first read of MailSender from the AuthType
        /// at that moment and then kept, so a later change of AuthType does not replace it.
        /// Password gives SmtpSendMail; any other type gives GoogleOAuthSendMail.
        /// </summary>
        private IMailSender _mailSender;

        /// <summary>
        /// 認証方法
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public SmtpAuthTypes AuthType
        {
            get { return _authType; }
            set { this.SetProperty(ref _authType, value); }
        }

        /// <summary>
        /// 送信元メールアドレス
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string SmtpMailaddress
        {
            get { return _smtpMailaddress; }
            set { this.SetProperty(ref _smtpMailaddress, value); }
        }

        /// <summary>
        /// SMTPサーバアドレス
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string SmtpHost
        {
            get { return _smtpHost; }
            set { this.SetProperty(ref _smtpHost, value); }
        }

        /// <summary>
        /// SMTPポート
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int SmtpPort
        {
            get { return _smtpPort; }
            set { this.SetProperty(ref _smtpPort, value); }
        }

        /// <summary>
        /// SMTP暗号化方式
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public SecureSocketOptions SmtpSecureSocketOptions
        {
            get { return _smtpSecureSocketOptions; }
            set { this.SetProperty(ref _smtpSecureSocketOptions, value); }
        }

        /// <summary>
        /// SMTPアカウント
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string SmtpUser
        {
            get { return _smtpUser; }
            set { this.SetProperty(ref _smtpUser, value); }
        }

        /// <summary>
        /// SMTPパスワード
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string SmtpPassword
        {
            get { return _smtpPassword; }
            set { this.SetProperty(ref _smtpPassword, value); }
        }

        /// <summary>
        /// この設定を格納する変数
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public VariableParameter SmtpSettings
        {
            get { return _smtpSettings; }
            set { this.SetProperty(ref _smtpSettings, value); }
        }

        /// <summary>
        /// 認証方法に応じた送信処理。One per record, so Cancel reaches the send or test in progress.
        /// </summary>
        public IMailSender MailSender
            => _mailSender ?? (_mailSender = AuthType == SmtpAuthTypes.Password ? new SmtpSendMail(this) : new GoogleOAuthSendMail(this));
    }
}
