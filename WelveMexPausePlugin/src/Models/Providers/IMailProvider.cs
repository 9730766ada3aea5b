using System;
using System.Collections.Generic;

namespace WelveMex.PausePlugin.Models.Providers {
    /// <summary>
    /// メールプロバイダインターフェース
    /// </summary>
    interface IMailProvider : IDisposable {
        /// <summary>
        /// トランザションの作成
        /// </summary>
        IDisposable CreateTransaction();

        /// <summary>
        /// メッセージを取得する
        /// </summary>
        IEnumerable<AbstractMessageData> GetMessages();

        /// <summary>
        /// メール受信ボックスの更新チェック
        /// </summary>
        bool CheckHasNewMail();
    }
}
