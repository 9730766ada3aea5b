using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveMex.PausePlugin.Models.Providers
{
    /// <summary>
    /// メールプロバイダ基底クラス
    /// The mails in the box at the first transaction are not new; a new mail counts once it has
    /// been handed out by GetMessages.
    /// </summary>
    abstract class AbstractMailProvider : IMailProvider
    {
        // 既知のメールUID
        private HashSet<string> _knownUids = null;

        protected AbstractMailProvider() { }

        protected AbstractMailProvider(PluginRecord record)
        {
            Record = record;
        }

        // 設定レコード
        protected PluginRecord Record { get; }

        // プロバイダ名
        public abstract string ProviderName { get; }

        public virtual void Dispose() { }

        // トランザクションの作成
        public IDisposable CreateTransaction()
        {
            var transaction = CreateTransactionImpl();
            _knownUids = _knownUids ?? new HashSet<string>(GetMessageUidsImpl());
            return transaction;
        }

        // 新着メールを取得
        public IEnumerable<AbstractMessageData> GetMessages()
        {
            foreach (var message in GetMessagesImpl().Where(m => !_knownUids.Contains(m.Uid)))
            {
                _knownUids.Add(message.Uid);
                yield return message;
            }
        }

        // 新着メールの有無
        public bool CheckHasNewMail() => GetMessageUidsImpl().Any(uid => !_knownUids.Contains(uid));

        protected abstract IEnumerable<AbstractMessageData> GetMessagesImpl();

        internal abstract IEnumerable<string> GetMessageUidsImpl();

        protected abstract AbstractMailTransaction CreateTransactionImpl();
    }
}
