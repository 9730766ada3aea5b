/*
 * Reads mail over POP3 for the provider base class. One lazily created Pop3Client, with a
 * 15-second timeout, is shared by the provider, its transaction and every message object it
 * yields. A transaction connects and authenticates when built and disconnects when disposed, so
 * the client is connected by a transaction before messages are listed or fetched. Messages are
 * yielded lazily with their UID and list position, and each downloads its MIME content only on
 * first access.
 */
using MailKit;
using MailKit.Net.Pop3;
using System;
using System.Collections.Generic;
using System.Threading;
namespace WelveMex.PausePlugin.Models.Providers {
    // メール受信にPOP3を利用
    class Pop3Provider : AbstractMailProvider {
        // インスタンスのキャッシュ
        private Pop3Client _pop3 = null;
        // インスタンスの取得
        private Pop3Client Pop3 => _pop3 = _pop3 ?? new Pop3Client { Timeout = 15000 };
        public Pop3Provider() { }
        public Pop3Provider(PluginRecord record) : base(record) {
        }
        // プロバイダ名
        public override string ProviderName => "POP3";

        // 解放処理
        public override void Dispose() {
            _pop3?.Dispose();
            // Clearing the field lets the Pop3 property build a fresh client if the provider is
            // used again after disposal.
            _pop3 = null;
        }
        // メッセージ本体を取得
        protected override IEnumerable<AbstractMessageData> GetMessagesImpl()
        {
            var uids = Pop3.GetMessageUids();
            for (var i = 0; i < uids.Count; i++) {
                // Position i in the UID list is the index GetMessage later uses; passing the
                // shared client defers any download until Message is read.
                yield return new Pop3MessageData(uids[i], i, Pop3);
            }
        }
        // メッセージUIDを取得
        internal override IEnumerable<string> GetMessageUidsImpl() => Pop3.GetMessageUids();

        // トランザクションを作成する
        protected override AbstractMailTransaction CreateTransactionImpl() => new Pop3Transaction(this, Pop3, Record);
        // 接続・認証トランザクション
        private class Pop3Transaction : AbstractMailTransaction {

            public Pop3Transaction(AbstractMailProvider provider, Pop3Client client, PluginRecord record) : base(provider) {
                Client = client;
                // Connecting and authenticating in the constructor means a failed login throws
                // before any transaction object exists, so it disconnects here itself.
                Client.Connect(record.MailHostName, record.MailPort, record.SecureSocket);
                try {
                    Client.Authenticate(record.MailUserName, record.MailPassword);
                } catch {
                    // Disconnect(true) sends QUIT before closing, and the authentication error is
                    // then rethrown unchanged.
                    Client.Disconnect(true);
                    throw;
                }
            }

            private Pop3Client Client { get; }

            public override void Dispose() {
                base.Dispose();
                // This ends only the POP3 session; the client stays cached in the provider for
                // reuse and is freed by the provider's Dispose.
                Client.Disconnect(true);
            }
        }
        /// <summary>
        /// 受信済みメールクラス
        /// </summary>
        private class Pop3MessageData : AbstractMessageData {

            // 内容のキャッシュ
            private MimeKit.MimeMessage _message = null;

            // インスタンスを構築
            public Pop3MessageData(string uid, int index, Pop3Client pop3) {
                Uid = uid;
                Index = index;
                Pop3 = pop3;
            }

            // UID
            public override string Uid { get; }

            // インデックス
            private int Index { get; }

            // POP3クライアント
            private Pop3Client Pop3 { get; }

            // メール content
            public override MimeKit.MimeMessage Message {
                get {
                    // The first read downloads the whole message and later reads reuse the cached
                    // copy, so the session must still be open at that first access.
                    _message = _message ?? Pop3.GetMessage(Index);
                    return _message;
                }
            }
        }
    }
}
