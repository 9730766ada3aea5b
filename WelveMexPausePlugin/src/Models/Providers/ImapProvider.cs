using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using System.Collections.Generic;
using System.Linq;

namespace WelveMex.PausePlugin.Models.Providers {
    // メール受信にIMAPを利用
    class ImapProvider : AbstractMailProvider {
        // インスタンスのキャッシュ
        private ImapClient _imap = null;
        // インスタンスの取得
        private ImapClient Imap => _imap = _imap ?? new ImapClient { Timeout = 15000 };
        public ImapProvider() { }
        public ImapProvider(PluginRecord record) : base(record) {
        }
        // プロバイダ名
        public override string ProviderName => "IMAP";

        // 解放処理
        public override void Dispose() {
            _imap?.Dispose();
            _imap = null;
        }
        // メッセージ本体を取得
        protected override IEnumerable<AbstractMessageData> GetMessagesImpl() {
            foreach (var uid in Imap.Inbox.Search(SearchQuery.All)) {
                yield return new ImapMessageData(uid, Imap.Inbox);
            }
        }
        // メッセージUIDを取得
        internal override IEnumerable<string> GetMessageUidsImpl() => Imap.Inbox.Search(SearchQuery.All).Select(uid => uid.ToString());

        // トランザクションを作成する
        protected override AbstractMailTransaction CreateTransactionImpl() => new ImapTransaction(this, Imap, Record);
        // 接続・認証トランザクション
        private class ImapTransaction : AbstractMailTransaction {

            public ImapTransaction(AbstractMailProvider provider, ImapClient client, PluginRecord record) : base(provider) {
                Client = client;
                Client.Connect(record.MailHostName, record.MailPort, record.SecureSocket);
                try {
                    Client.Authenticate(record.MailUserName, record.MailPassword);
                    // 受信箱は読み取り専用で開く
                    Client.Inbox.Open(FolderAccess.ReadOnly);
                } catch {
                    // no transaction exists yet to disconnect a failed login
                    Client.Disconnect(true);
                    throw;
                }
            }

            private ImapClient Client { get; }

            public override void Dispose() {
                base.Dispose();
                Client.Disconnect(true);
            }
        }
        /// <summary>
        /// 受信済みメールクラス
        /// </summary>
        private class ImapMessageData : AbstractMessageData {

            // 内容のキャッシュ
            private MimeKit.MimeMessage _message = null;

            public ImapMessageData(UniqueId uid, IMailFolder inbox) {
                Id = uid;
                Inbox = inbox;
            }

            public override string Uid => Id.ToString();

            private UniqueId Id { get; }

            private IMailFolder Inbox { get; }

            public override MimeKit.MimeMessage Message {
                get {
                    _message = _message ?? Inbox.GetMessage(Id);
                    return _message;
                }
            }
        }
    }
}
